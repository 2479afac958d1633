/*
 * Groups drawing panels into panel groups and saves each group's outline block and data with the
 * drawing. CreatePanelGroups first precomputes every group's matrix and label data in parallel,
 * without touching the database. It then draws the groups on the calling thread in transactions of
 * up to 20 groups each: it unites offset panel outlines into one region, copies its straight edges
 * into a new anonymous block with name and detail attributes, and inserts that block on the group
 * layer. It then serializes all group JSON in parallel and saves it. CreatePanelGroupsForZones
 * repeats the grouping zone by zone, using only stored handles that still resolve and a per-zone
 * panels-in-sequence value that it restores at the end. The running group number and colour
 * counter live in the drawing properties, advance once per drawn group and are saved, so numbering
 * and colours continue across runs.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Windows;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using ObteVio.src.Core.Application;
using ObteVio.src.Core.Branching;
using ObteVio.Solver;
using ObteVio.Solver.Rules;
using ObteVio.Solver.SolarEdge;
using ObteVio.Solver.SolarEdge.DB;
using ObteVio.Solver.SolarEdge.Sets;
using ObteVio.src.Electrical.Stringing;
using ObteVio.Solver.Enphase;
using ObteVio.src.Electrical.Optimization;
using ObteVio.src.Electrical.Optimization.AI;
using ObteVio.src.Electrical.Optimization.Bruteforce;
using ObteVio.src.Electrical.Optimization.Greedy;
using ObteVio.src.Electrical.Optimization.PerformanceMetrics;
using ObteVio.src.Electrical.Optimization.Post;
using ObteVio.CableRoutingNS;
using ObteVio.ComponentsNS;
using ObteVio.Diagnostics;
using ObteVio.GeometryNS;
using ObteVio.GUI;
using Newtonsoft.Json;
using Autodesk.AutoCAD.ApplicationServices.Core;
using DataTable = System.Data.DataTable;


namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        public MatrixJson mMatrixJsonInput;
        public MatrixJson mMatrixJsonSolved;
        private ObteVio.DrawingPropertiesJson panelZoneIndexSource;
        private Dictionary<string, string> panelZoneIndex;
        public double mRowAngle;
        private Dictionary<double, List<Panel>> mXPanelDictionary;
        private Dictionary<double, List<Panel>> mYPanelDictionary;
        private Panel[,] mPanelArray;

        private int mRowCount;
        private int mColumnCount;

        public bool mDebug;
        private int mTotalPanels;

        private bool _invalidPanelGroupPromptShownThisSolve = false;  // per-solve dedupe for the invalid-panel-group prompt
        private bool mDeterminateProgressActive;
        private int mDeterminateProgressCount;
        private int mDeterminateProgressTotal;

        private StringHomeRunCmd mStringHomeRunCmd;
        private int mStringNumber;
        private bool mAddAll;

        /// <summary>
        /// Static, so one snapshot is shared by every BranchCmd instance and outlives a single
        /// command run; HasAutoFillSnapshot reads it.
        /// </summary>
        private static Dictionary<string, AutoFillSnapshotEntry> _lastAutoFillSnapshot;

        private const string InverterPlacementEndpoint = "https://api.panel-layout.example/inverter-placement";
        private const int PreferredInverterPlacementBatchSize = 175;
        private const int MaxParallelInverterPlacementRequests = 8;
        private const string InverterPlacementFallbackMarker = "AUTO_PLACED_NOT_OPTIMIZED";

        private int mModifyPlus = 4;
        private int mModifyMinus = 15;
        private int mPanelsInSequence = 8;
        private bool _continueAfterInvalidPanelGroupThisSolve = true;
        private System.Collections.Generic.HashSet<int> _lastStragglerPieces = new System.Collections.Generic.HashSet<int>();
        private System.Collections.Generic.HashSet<int> _lastAcceptedNoAnswerPieces = new System.Collections.Generic.HashSet<int>();

        private List<string> _deepSearchJobIds = new List<string>();

        /// <summary>
        /// Nullable, so "no pending choice" (null) can be told apart from an explicit false.
        /// </summary>
        internal static bool? PendingPlaceAsL2 { get; set; }
        internal static bool ForceCloudDevicePlacementOnce { get; set; }

        /// <summary>Shows the sign-in required dialog and, when the user confirms,
        /// starts the CYTANOR command in the active document.</summary>
        private static void OfferCytaNorFromAuthGate()
        {
            // With no active document there is nowhere to send the command, so the method returns
            // without showing the dialog.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // The using block disposes the dialog. Only an OK result queues the command. The two
            // leading escape characters cancel any command still running, so CYTANOR starts from a
            // clean prompt, and the last argument keeps the command from being echoed.
            using (var dialog = new AuthSignInRequiredDialog())
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    doc.SendStringToExecute("\u001B\u001BCYTANOR\n", true, false, false);
        }

        /// <summary>
        /// False both before any snapshot is stored and when the stored dictionary is empty.
        /// </summary>
        public static bool HasAutoFillSnapshot
        {
            get { return _lastAutoFillSnapshot != null && _lastAutoFillSnapshot.Count > 0; }
        }

        /// <summary>
        /// Reads the verbose flag from user settings into the static BranchVerbose.Enabled, so
        /// constructing any BranchCmd resets that flag for all code that reads it.
        /// </summary>
        public BranchCmd(bool debug)
        {
            mDebug = debug;
            BranchVerbose.Enabled = ObteVio.Properties.Settings.Default.BranchVerboseEnabled;
            mStringHomeRunCmd = new StringHomeRunCmd(false);
        }

        /// <summary>
        /// With verbose output on, the message goes only to the command line. Otherwise it is
        /// appended to the error log file instead.
        /// </summary>
        private void WriteStringingPerf(string message)
        {
            if (BranchVerbose.Enabled)
            {
                mWriter.WriteMessage(message);
                return;
            }

            try
            {
                // FileMode.Open needs the log file to exist already. If it is missing or cannot be
                // opened, the exception is swallowed below and the message is dropped, so perf
                // logging never stops stringing. FileShare.ReadWrite lets other writers keep the
                // file open meanwhile.
                using (FileStream fs = new FileStream(ErrorLogger.GetLogPath(), FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    // Seeking to the end turns the write into an append, because FileMode.Open
                    // alone would start writing over the file's first bytes.
                    fs.Seek(0, SeekOrigin.End);
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        // Messages are shaped for the command line with a leading newline, and
                        // WriteLine adds its own, so leading CR/LF is trimmed. For example,
                        // "\n[Perf] done" is logged as "[Perf] done".
                        sw.WriteLine(message.TrimStart('\r', '\n'));
                    }
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Example: 3 gives "[Solve] Solving 3 panel group(s).".
        /// </summary>
        public static string FormatPanelGroupsSolveStartMessage(int panelGroupCount)
        {
            return string.Format("[Solve] Solving {0} panel group(s).", panelGroupCount);
        }

        public static string FormatPanelGroupsSolveRouteMessage(
            int panelGroupCount,
            string groupLabel,
            string solverName)
        {
            // Example: 2, "mixed" and "Greedy" give "[Solve] 2 mixed group(s): using Greedy
            // solver.".
            return string.Format("[Solve] {0} {1} group(s): using {2} solver.", panelGroupCount, groupLabel, solverName);
        }

        /// <summary>
        /// Builds a selection filter from DXF group codes: 0 is the entity type, 8 the layer and 2
        /// the block name. All items must match together. A null or blank layer name leaves out the
        /// layer test, so group blocks on any layer match.
        /// </summary>
        public static TypedValue[] BuildSolarEdgePanelGroupSelectionFilter(string panelGroupLayerName)
        {
            List<TypedValue> filterItems = new List<TypedValue>();
            filterItems.Add(new TypedValue(0, "INSERT"));
            if (!String.IsNullOrWhiteSpace(panelGroupLayerName))
            {
                filterItems.Add(new TypedValue(8, panelGroupLayerName));
            }
            // In AutoCAD wildcards the backquote escapes the next character, so "`*U*" matches
            // names that begin with a literal "*U". These are the anonymous block names that come
            // from the "*U" block records created in CreatePanelGroups.
            filterItems.Add(new TypedValue(2, "`*U*"));
            return filterItems.ToArray();
        }

        /// <summary>
        /// Writes the state to the forensics log first, then echoes it to the command line. A null
        /// stopwatch is logged as 0 ms elapsed.
        /// </summary>
        private void LogStep4OptimizationForensics(
            string eventName,
            int currentInverterCount,
            int stringsAssigned,
            int stringsRemaining,
            int stringsPerInverter,
            int totalStrings,
            Stopwatch stopwatch,
            string detail = null)
        {
            long elapsedMilliseconds = stopwatch != null ? stopwatch.ElapsedMilliseconds : 0L;
            Step4OptimizationForensics.LogState(
                eventName,
                currentInverterCount,
                stringsAssigned,
                stringsRemaining,
                stringsPerInverter,
                totalStrings,
                elapsedMilliseconds,
                detail);

            // A failure while writing to the command line is caught and recorded as a marker in
            // the forensics log, so it does not escape the logging call.
            try
            {
                if (mWriter != null)
                {
                    mWriter.WriteMessage(
                        "\n[Step4OptimizationForensics] event=" + eventName +
                        " current_inverter_count=" + currentInverterCount +
                        " strings_assigned=" + stringsAssigned +
                        " strings_remaining=" + stringsRemaining +
                        " strings_per_inverter=" + stringsPerInverter +
                        " total_strings=" + totalStrings +
                        " elapsed_ms=" + elapsedMilliseconds +
                        " log=" + Step4OptimizationForensics.GetLogPath());
                }
            }
            catch (System.Exception exception)
            {
                Step4OptimizationForensics.FlushMarker("writer-failed:" + eventName + ":" + exception.GetType().Name);
            }
        }

        /// <summary>
        /// Counts every mapped string across all inverters. A null map gives 0 and null lists are
        /// skipped. Example: {1:[a,b], 2:null, 3:[c]} gives 3.
        /// </summary>
        private static int CountMappedStep4Strings(Dictionary<int, List<Dictionary<string, string>>> stringToInverterMap)
        {
            if (stringToInverterMap == null)
            {
                return 0;
            }

            int stringsAssigned = 0;
            foreach (KeyValuePair<int, List<Dictionary<string, string>>> entry in stringToInverterMap)
            {
                if (entry.Value != null)
                {
                    stringsAssigned += entry.Value.Count;
                }
            }

            return stringsAssigned;
        }

        /// <summary>
        /// Identifies and groups the panels within the drawing into panel groups.
        /// For every group of more than one panel an outline block is drawn on the
        /// panel group layer, labelled with the group name, the panel count and
        /// the group's detail line. The matrix and panel group data of every group
        /// is then saved with the drawing.
        ///
        /// A progress bar is displayed while the groups are defined.
        /// </summary>
        public void CreatePanelGroups(bool demo = false)
        {
            base.SetInstallationDesign();

            // Cancelling here returns before the progress close and property save at the end of
            // the method.
            if (!PromptForNewPanelLayer())
            {
                mWriter.WriteMessage("\nPanel layer selection cancelled.");
                return;
            }

            // Drawing happens only when grouping produced at least one group. Otherwise control
            // falls through to the final progress close and save.
            if (SelectAndGroupPanels(demo) > 0)
            {
                mGroupLayer = AcadCommandBase.GetLayer(mDb, mSettings.PanelGroupLayer, (short)3);

                // Groups are drawn, numbered and stored in this list's order, because
                // precomputed[i] is matched to allGroups[i] by position.
                List<PanelGroup> allGroups = BranchCmdCore.FlattenAngleGroupedListDeterministic(mPanelsAngleGroupedDictionaryList);
                if (mDisplayProgress)
                {
                    ProgressRestart(allGroups.Count, "Defining panel groups");
                }

                // --- Parallel precompute (no database/AutoCAD access) ---
                double passAlignmentTolerance = mDrawingProperties.Default.AlignmentTolerance;
                int passNumPanelsInSequence = ResolveEffectiveNumPanelsInSequence();
                string passInstallDesign = mInstallationDesign;
                string passDwgName = "";
                // Read on the calling thread because it is an AutoCAD call. Any failure leaves the
                // name empty instead of stopping group creation.
                try { passDwgName = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DWGNAME") as string ?? ""; } catch { }

                // Each parallel iteration writes only its own slot, so the array needs no locking.
                BranchCmdCore.GroupPrecompData[] precomputed = new BranchCmdCore.GroupPrecompData[allGroups.Count];
                try
                {
                    // Only the locals captured above are passed in, so the worker threads read no
                    // instance fields or AutoCAD state.
                    Parallel.For(0, allGroups.Count, i =>
                    {
                        precomputed[i] = BranchCmdCore.PrecomputeGroup(
                            allGroups[i], passAlignmentTolerance, passNumPanelsInSequence, passInstallDesign, passDwgName, null);
                    });
                }
                catch (AggregateException ae)
                {
                    // Flatten unwraps nested aggregate exceptions and only the first inner one is
                    // reported. Progress is closed before rethrowing, so nothing is drawn and the
                    // drawing properties are not saved.
                    var first = ae.Flatten().InnerExceptions.Count > 0 ? ae.Flatten().InnerExceptions[0] : ae;
                    mWriter?.WriteMessage("\nERROR: panel-group precompute failed: "
                        + first.GetType().Name + ": " + first.Message);

                    CloseDeterminateProgress();
                    throw;
                }

                List<PanelGroupData> panelGroupDataList = new List<PanelGroupData>();

                // Seeds the colour counter from the drawing properties, so group colours carry on
                // from earlier runs. It is written back after all groups are drawn.
                App.mColorCtr = mDrawingProperties.Default.PanelGroupColour;
                // Each panel outline grows by half the effective maximum gap plus 5%. Example: a
                // gap of 0.2 gives 0.2 / 2 × 1.05 = 0.105 per side. Two panels 0.2 apart then
                // overlap by 0.01, so their outlines unite into one region.
                double polylineOffset = PanelGapRule.Effective(
                        BranchMaxOffsetOverride,
                        mDrawingProperties.Default.BranchMaxOffset) / 2.0 * 1.05;
                double minGroupHeight = VisualSize(ModuleVisualElement.GroupLabel);
                double groupLineWidth = VisualSize(ModuleVisualElement.GroupLine);
                // Works in transactions of 20 groups. Example: 45 groups run as 0–19, 20–39 and
                // 40–44. Each batch commits before the next starts.
                for (int offset = 0; offset < precomputed.Length; offset += 20)
                {
                    int batchEnd = Math.Min(offset + 20, precomputed.Length);
                    using (Transaction batchTrans = mDb.TransactionManager.StartTransaction())
                    {
                        BlockTable blockTable = batchTrans.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                        // Model space is opened for write because a block reference is appended
                        // for each drawn group.
                        BlockTableRecord modelSpaceRec = batchTrans.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                        for (int gi = offset; gi < batchEnd; gi++)
                        {
                            var pre = precomputed[gi];
                            PanelGroup panelGroup = pre.panelGroup;

                            ObjectId groupPanelBlockRef = ObjectId.Null;
                            string groupName = "";
                            // A single-panel group gets no outline, block or name, and it does not
                            // advance the colour counter. Its data is still saved below, with a
                            // null block id and an empty name.
                            if (panelGroup.mPanels.Count > 1)
                            {
                                // Colours cycle through mColorArr by modulo. Example: with 8
                                // colours and counter 10, index 2 is used.
                                int colourInt = mColorArr[App.mColorCtr % mColorArr.Length];
                                DBObjectCollection curves = new DBObjectCollection();
                                foreach (Panel panel in panelGroup.mPanels)
                                {
                                    // Panels whose outline comes back null are left out of the
                                    // union.
                                    Polyline pl = panel.CreatePolyline(mDb, mInstallationDesign, polylineOffset, 3);
                                    if (pl != null)
                                    {
                                        curves.Add(pl);
                                    }
                                }

                                // The temporary outline curves are never added to the database, so
                                // they are disposed as soon as the regions exist.
                                DBObjectCollection regions = Region.CreateFromCurves(curves);
                                foreach (DBObject curve in curves) curve.Dispose();
                                // If no region forms, no block is drawn and this group number is
                                // not used, but the colour counter still advances.
                                if (regions.Count > 0)
                                {
                                    List<Region> regionList = new List<Region>();
                                    foreach (DBObject obj in regions)
                                    {
                                        regionList.Add(obj as Region);
                                    }
                                    // Unites regions pairwise, which halves the list on each pass:
                                    // 5 regions become 3, then 2, then 1. The right region of each
                                    // pair is absorbed into the left and disposed. An odd last
                                    // region passes through unchanged.
                                    while (regionList.Count > 1)
                                    {
                                        List<Region> newRegionList = new List<Region>();
                                        for (int i = 0; i < regionList.Count; i += 2)
                                        {
                                            if (i + 1 < regionList.Count)
                                            {
                                                regionList[i].BooleanOperation(BooleanOperationType.BoolUnite, regionList[i + 1]);
                                                regionList[i + 1].Dispose();
                                                newRegionList.Add(regionList[i]);
                                            }
                                            else
                                            {
                                                newRegionList.Add(regionList[i]);
                                            }
                                        }
                                        regionList = newRegionList;
                                    }
                                    Region bgRegion = regionList[0];
                                    ObjectId blockTableRecordId = ObjectId.Null;
                                    List<Point2d> brepPoints = new List<Point2d>();
                                    using (var brep = new Autodesk.AutoCAD.BoundaryRepresentation.Brep(bgRegion))
                                    {
                                        // The block table was opened for read. It is upgraded once
                                        // per batch, before the first new block record is added.
                                        if (!blockTable.IsWriteEnabled)
                                        {
                                            blockTable.UpgradeOpen();
                                        }

                                        BlockTableRecord blockTableRecord = new BlockTableRecord();
                                        // The name "*U" makes AutoCAD give the record a unique
                                        // anonymous name. This is what the "`*U*" selection filter
                                        // matches.
                                        blockTableRecord.Name = "*U";
                                        // The block origin and the insertion point below are both
                                        // the extents centre, so the block's geometry lands at its
                                        // original world coordinates.
                                        blockTableRecord.Origin = pre.extentsCentrePt.as3d();
                                        blockTableRecordId = blockTable.Add(blockTableRecord);
                                        batchTrans.AddNewlyCreatedDBObject(blockTableRecord, true);

                                        // Each boundary loop of each face becomes one closed
                                        // outline polyline, which covers outer edges and any
                                        // holes. Only edges that convert to a straight Line are
                                        // used, and other curve types are skipped. brepPoints
                                        // gathers the vertices for placing the label.
                                        foreach (Autodesk.AutoCAD.BoundaryRepresentation.Face face in brep.Faces)
                                        {
                                            foreach (Autodesk.AutoCAD.BoundaryRepresentation.BoundaryLoop boundaryLoop in face.Loops)
                                            {
                                                Polyline polyline = null;
                                                foreach (Autodesk.AutoCAD.BoundaryRepresentation.Edge edge in boundaryLoop.Edges)
                                                {
                                                    ExternalCurve3d exCurve = edge.Curve as ExternalCurve3d;
                                                    if (exCurve != null)
                                                    {
                                                        Autodesk.AutoCAD.DatabaseServices.Line dbLine = Autodesk.AutoCAD.DatabaseServices.Curve.CreateFromGeCurve(exCurve.NativeCurve) as Autodesk.AutoCAD.DatabaseServices.Line;
                                                        if (dbLine != null)
                                                        {
                                                            // The first line edge seeds the polyline with both
                                                            // of its endpoints. Later edges are joined on, and
                                                            // only their end points are added to brepPoints.
                                                            if (polyline == null)
                                                            {
                                                                polyline = new Polyline();
                                                                polyline.AddVertexAt(0, dbLine.StartPoint.as2d(), 0, 0, 0);
                                                                polyline.AddVertexAt(1, dbLine.EndPoint.as2d(), 0, 0, 0);
                                                                brepPoints.Add(dbLine.StartPoint.as2d());
                                                                brepPoints.Add(dbLine.EndPoint.as2d());
                                                            }
                                                            else
                                                            {
                                                                brepPoints.Add(dbLine.EndPoint.as2d());
                                                                polyline.JoinEntity(dbLine);
                                                                dbLine.Dispose();
                                                            }
                                                        }
                                                    }
                                                }
                                                if (polyline != null)
                                                {
                                                    // ByBlock colour makes the outline take the block
                                                    // reference's group colour, set below.
                                                    polyline.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
                                                    polyline.ConstantWidth = groupLineWidth;
                                                    blockTableRecord.AppendEntity(polyline);
                                                    batchTrans.AddNewlyCreatedDBObject(polyline, true);
                                                }
                                            }
                                        }

                                        // Tracks the largest distance of any outline vertex from
                                        // pre.xAxis, multiplied by the FindSide result. If the
                                        // outline has no line edges it stays null and the label
                                        // sits at the origin.
                                        double? longestAxis = null;
                                        foreach (Point2d pt in brepPoints)
                                        {
                                            double d = pre.xAxis.GetDistanceTo(pt) * pt.FindSide(pre.xAxis);
                                            if (longestAxis == null || d > longestAxis)
                                                longestAxis = d;
                                        }

                                        // The group number comes from the drawing properties and
                                        // is incremented once per drawn block, so names continue
                                        // across runs.
                                        int groupNumber = mDrawingProperties.Default.PanelGroupNumber;
                                        groupName = "Group " + groupNumber;

                                        // Example: group 7 with 12 panels and remainder "X" gives
                                        // "Group 7 [12] : X".
                                        string line1 = groupName + " [" + panelGroup.mPanels.Count + "] : " + pre.remainderLine1;
                                        string line2 = pre.remainderLine2;
                                        // Both label lines share one height, fitted to the group outline.
                                        double groupHeight = GroupHeaderSize.Fit(
                                            minGroupHeight,
                                            BranchCmdCore.GroupHeaderExtent(brepPoints, pre.rowAngle),
                                            Math.Max(line1.Length, line2.Length));

                                        Point2d lineCentrePt = Point2d.Origin;
                                        if (longestAxis != null)
                                        {
                                            // Moves the label centre perpendicular to the rows
                                            // (rowAngle + π/2), past the farthest outline point by
                                            // half the text height.
                                            lineCentrePt = pre.extentsCentrePt.Polar(pre.rowAngle + (System.Math.PI / 2), longestAxis.Value + (groupHeight / 2));
                                        }

                                        // Rotations strictly between 90° and 270° are turned by
                                        // 180° so the text never reads upside down. Example: 200°
                                        // becomes 20°.
                                        double lineRotation = pre.rowAngle.AngleRationalise();
                                        if (lineRotation > (System.Math.PI / 2) && lineRotation < (System.Math.PI * (3.0 / 2)))
                                        {
                                            lineRotation -= Math.PI;
                                        }

                                        // Item1 shifts the bottom-centred name line and Item2 the
                                        // top-centred detail line, so the two lines stack on
                                        // either side of lineCentrePt.
                                        var headerOff = PlacementClearance.GroupLabelOffsets(groupHeight);
                                        double descriptionYOffset = headerOff.Item1;
                                        AttributeDefinition ad = new AttributeDefinition();
                                        ad.SetDatabaseDefaults();
                                        // Layer 0 entities inside a block take their layer
                                        // properties from the reference, here the group layer.
                                        ad.LayerId = mDb.LayerZero;
                                        ad.Justify = AttachmentPoint.BottomCenter;
                                        ad.AlignmentPoint = lineCentrePt.as3d();
                                        ad.Tag = "Name";
                                        ad.TextString = line1;
                                        ad.Rotation = lineRotation;
                                        ad.Color = Color.FromColorIndex(ColorMethod.ByAci, 7);
                                        ad.Height = groupHeight;
                                        ad.IsMTextAttributeDefinition = false;
                                        // Non-left justification positions text by AlignmentPoint.
                                        // The point used is lineCentrePt shifted by
                                        // descriptionYOffset.
                                        ad.AlignmentPoint = new Point2d(lineCentrePt.X, lineCentrePt.Y + descriptionYOffset).as3d();
                                        blockTableRecord.AppendEntity(ad);
                                        batchTrans.AddNewlyCreatedDBObject(ad, true);

                                        AttributeDefinition ad1 = new AttributeDefinition();
                                        ad1.SetDatabaseDefaults();
                                        ad1.LayerId = mDb.LayerZero;
                                        ad1.Justify = AttachmentPoint.TopCenter;
                                        ad1.AlignmentPoint = new Point2d(lineCentrePt.X, lineCentrePt.Y + headerOff.Item2).as3d();
                                        ad1.Tag = "Detail";
                                        ad1.TextString = line2;
                                        ad1.Rotation = lineRotation;
                                        ad1.Color = Color.FromColorIndex(ColorMethod.ByAci, 7);
                                        ad1.Height = groupHeight;
                                        ad1.IsMTextAttributeDefinition = false;
                                        blockTableRecord.AppendEntity(ad1);
                                        batchTrans.AddNewlyCreatedDBObject(ad1, true);

                                        // Advanced only after a block is drawn, so single-panel
                                        // groups and outlines without regions use no number.
                                        mDrawingProperties.Default.PanelGroupNumber++;

                                        if (blockTableRecordId != ObjectId.Null)
                                        {
                                            // The reference is inserted at the block origin with
                                            // the cycled group colour, on the group layer.
                                            BlockReference blockReference = new BlockReference(pre.extentsCentrePt.as3d(), blockTableRecordId);
                                            blockReference.ColorIndex = colourInt;
                                            blockReference.LayerId = mGroupLayer;
                                            modelSpaceRec.AppendEntity(blockReference);
                                            batchTrans.AddNewlyCreatedDBObject(blockReference, true);

                                            groupPanelBlockRef = blockReference.Id;

                                            AttributeReference ar = new AttributeReference();
                                            // SetAttributeFromBlock copies the definition through
                                            // the reference's transform. The reference must
                                            // already be in the database when attributes are
                                            // appended to it, which is why it is added first.
                                            ar.SetAttributeFromBlock(ad, blockReference.BlockTransform);
                                            ar.ColorIndex = 7;
                                            blockReference.AttributeCollection.AppendAttribute(ar);
                                            batchTrans.AddNewlyCreatedDBObject(ar, true);

                                            AttributeReference ar1 = new AttributeReference();
                                            ar1.SetAttributeFromBlock(ad1, blockReference.BlockTransform);
                                            ar1.ColorIndex = 7;
                                            blockReference.AttributeCollection.AppendAttribute(ar1);
                                            batchTrans.AddNewlyCreatedDBObject(ar1, true);
                                        }
                                    }
                                    bgRegion.Dispose();
                                }
                                // The colour counter advances once for every multi-panel group,
                                // even when no region formed.
                                App.mColorCtr++;
                            }

                            // Printed for every group. For single-panel groups the name part is
                            // empty.
                            mWriter.WriteMessage("\n" + groupName + " Matrix Rows: " + pre.rowCount + " Columns: " + pre.columnCount);

                            PanelGroupData panelGroupData = new PanelGroupData(groupPanelBlockRef);
                            panelGroupData.matrixJson = pre.matrixJson;
                            panelGroupData.panelGroupJson = pre.panelGroupJson;
                            panelGroupDataList.Add(panelGroupData);

                            ProgressUpdate(1);

                            // Cancelling stops the inner loop, but the batch still commits, so
                            // groups already drawn stay. The check after the commit then stops the
                            // remaining batches.
                            if (HasCancelled())
                            {
                                break;
                            }
                        }

                        batchTrans.Commit();
                    }

                    if (HasCancelled())
                    {
                        break;
                    }
                }

                // Pre-serialize both JSON strings off the main thread. SerializeObject has no
                // AutoCAD/DB dependency, so it parallelizes cleanly.
                string[] preSerializedMatrixJson = new string[panelGroupDataList.Count];
                string[] preSerializedPanelGroupJson = new string[panelGroupDataList.Count];
                Parallel.For(0, panelGroupDataList.Count, i =>
                {
                    preSerializedMatrixJson[i] = JsonConvert.SerializeObject(panelGroupDataList[i].matrixJson);
                    preSerializedPanelGroupJson[i] = JsonConvert.SerializeObject(panelGroupDataList[i].panelGroupJson);
                });

                // The two string arrays are indexed in step with panelGroupDataList, which pairs
                // each group's JSON with its block id.
                SaveBlockGroupDataBatchPreSerialized(panelGroupDataList, preSerializedMatrixJson, preSerializedPanelGroupJson);

                // The colour counter is saved so the next run continues the palette where this one
                // stopped.
                mDrawingProperties.Default.PanelGroupColour = App.mColorCtr;
                mDrawingProperties.Save();
            }

            // Runs whether or not any group was formed, so a progress bar opened during selection
            // is still closed.
            CloseDeterminateProgress();
            mDrawingProperties.Save();
        }

        /// <summary>
        /// Creates panel groups separately per electrical zone, each zone from
        /// its own panel handles and with its own panels-in-sequence setting.
        /// Handles that no longer resolve to an entity are skipped.
        /// When no zones are defined the CreatePanelGroups flow runs instead.
        /// </summary>
        public List<string> CreatePanelGroupsForZones()
        {
            // Collects group names from every zone. It stays empty when the method falls back to
            // manual selection.
            List<string> allGroupNames = new List<string>();

            base.SetInstallationDesign();

            List<ElectricalZone> zones = mDrawingProperties.Default.ElectricalZones;
            // With no zones defined, manual selection runs and an empty list is returned, even if
            // that run creates groups.
            if (zones == null || zones.Count == 0)
            {
                mWriter.WriteMessage("\nNo electrical zones defined - falling back to manual selection.");
                CreatePanelGroups();
                return allGroupNames;
            }

            // The group layer is resolved once and shared by all zones.
            mGroupLayer = AcadCommandBase.GetLayer(mDb, mSettings.PanelGroupLayer, (short)3);

            // Remember original settings so we can restore after zone processing
            int originalNumPanelsInSequence = mSettings.NumPanelsInSequence;

            // For each zone, we directly build groups from its panel handles.

            foreach (ElectricalZone zone in zones)
            {
                // Zones without handles are skipped, but the closing total still counts them in
                // zones.Count.
                if (zone.PanelHandles == null || zone.PanelHandles.Count == 0)
                {
                    mWriter.WriteMessage("\nZone \"" + zone.Name + "\": no panels assigned, skipping.");
                    continue;
                }

                mWriter.WriteMessage(string.Format(
                    "\n── Zone \"{0}\": {1} panels ──", zone.Name, zone.PanelHandles.Count));

                // Apply per-zone num panels in sequence override if set
                if (zone.PanelsInSequence > 0)
                {
                    mSettings.NumPanelsInSequence = zone.PanelsInSequence;
                }
                else
                {
                    mSettings.NumPanelsInSequence = originalNumPanelsInSequence;
                }

                // Clear state from previous zone
                mPanelsAngleGroupedDictionaryList = new List<Dictionary<string, PanelGroup>>();
                // Per-zone progress bars are turned off before grouping starts.
                mDisplayProgress = false;  // suppress per-zone progress bars

                // Verify each panel handle resolves to a live entity; composite
                // handles are resolved through their panel rectangle.
                List<string> validHandles = new List<string>();
                int droppedHandles = 0;
                using (Transaction verifyTrans = mDb.TransactionManager.StartTransaction())
                {
                    // The cache ignores case and lives for this zone's check, so repeated
                    // composite keys resolve their rectangle only once.
                    var compositeRectCache =
                        new Dictionary<string, Dictionary<string, Rectangle>>(
                            StringComparer.OrdinalIgnoreCase);
                    foreach (string raw in zone.PanelHandles)
                    {
                        bool resolved = false;
                        // Any exception while resolving counts the handle as dropped. A plain
                        // handle must map to an id that is non-null, valid, not erased and opens
                        // as an Entity.
                        try
                        {
                            if (HandleResolver.IsCompositeHandle(raw))
                            {
                                resolved = ResolveCompositePanelRectangle(
                                    verifyTrans, raw, compositeRectCache) != null;
                            }
                            else
                            {
                                ObjectId id = HandleResolver.GetObjectIdFromHandle(mDb, raw);
                                if (!id.IsNull && id.IsValid && !id.IsErased &&
                                    verifyTrans.GetObject(id, OpenMode.ForRead) is Entity)
                                    resolved = true;
                            }
                        }
                        catch { }
                        if (resolved)
                        {
                            // Handles are stored trimmed, so stray spaces in the stored zone data
                            // do not break grouping.
                            validHandles.Add(raw.Trim());
                        }
                        else
                        {
                            droppedHandles++;
                        }
                    }
                    // Nothing is written in this transaction. Committing just closes it.
                    verifyTrans.Commit();
                }
                if (droppedHandles > 0)
                {
                    mWriter.WriteMessage(string.Format(
                        "\nZone \"{0}\": {1} panel handle(s) no longer match any entity in the drawing and were skipped",
                        zone.Name, droppedHandles));
                }
                // Clears any gap override left by the previous zone before deriving one from this
                // zone's own panels.
                this.BranchMaxOffsetOverride = null;
                this.AutoDeriveBranchMaxOffsetFromPanels(validHandles);
                // Groups only the verified handles. If none remain, the zone reports that no
                // groups formed.
                if (SelectAndGroupPanelsFromHandles(validHandles) > 0)
                {
                    List<string> zoneGroupNames = BuildAndSaveGroupsForZone(zone.Name);
                    allGroupNames.AddRange(zoneGroupNames);
                    mWriter.WriteMessage(string.Format(
                        "\nZone \"{0}\": created {1} panel group(s).", zone.Name, zoneGroupNames.Count));
                }
                else
                {
                    mWriter.WriteMessage("\nZone \"" + zone.Name + "\": no groups formed.");
                }
            }

            // Restore original num panels in sequence
            this.BranchMaxOffsetOverride = null;
            // Restores the setting the zones may have overridden and persists it, together with
            // the drawing properties changed while drawing the groups.
            mSettings.NumPanelsInSequence = originalNumPanelsInSequence;
            mSettings.Save();
            mDrawingProperties.Save();

            mWriter.WriteMessage(string.Format(
                "\n\nTotal: {0} panel group(s) created across {1} zone(s).",
                allGroupNames.Count, zones.Count));

            return allGroupNames;
        }
    }
}
