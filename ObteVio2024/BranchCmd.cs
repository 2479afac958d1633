/*
 * Builds panel-group blocks in the drawing and holds the per-run state and logging helpers used
 * while solving branches. CreatePanelGroups asks for a layer and panels and groups them. It
 * precomputes each group's matrix and label data in parallel, then draws each multi-panel group on
 * the calling thread as an anonymous block of united outlines with a name and detail label, in
 * transactions of up to 20 groups. Last, it serializes each group's matrix and panel-group JSON
 * and saves them. CreatePanelGroupsForZones repeats the grouping for each electrical zone from
 * resolved panel handles, switching the panels-in-sequence setting per zone and restoring it at
 * the end. Group numbers and colours come from drawing properties that CreatePanelGroups advances
 * and saves, so they continue across runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.BoundaryRepresentation;
using System.Net;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using System.IO;
using System.Windows.Forms;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Win32;
using System.Security.Cryptography;
using ObteVio.Services;
using Branching = ObteVio;
using Test1.Telemetry;
using ObteVio.Panels;
using ObteVio.Stringing;
using ObteVio.Services;
using ObteVio.Solver;
using ObteVio.Stringing;
using ObteVio.AutoDesign;
using ObteVio.Services;
using ObteVio.Auth;
using ObteVio.Branding;
using ObteVio.Services;
using Panel = ObteVio.Panels.Panel;

namespace ObteVio
{
    public partial class BranchCmd : AcadCommandBase
    {
        public MatrixJson mMatrixJsonInput = null;
        public MatrixJson mMatrixJsonSolved = null;
        private Branching.DrawingPropertiesJson panelZoneIndexSource = null;
        private Dictionary<string, string> panelZoneIndex = null;

        private Dictionary<double, List<Panel>> mXPanelDictionary;
        private Dictionary<double, List<Panel>> mYPanelDictionary;

        private Panel[,] mPanelArray;
        private int mRowCount;
        private int mColumnCount;
        public bool mDebug;

        private int mTotalPanels;

        private int mModifyPlus = 4;
        private int mModifyMinus = 15;

        // Per-run latch: at most one invalid-panel-group prompt per SolveBranch run.
        private bool _invalidPanelGroupPromptShownThisSolve = false;
        /// <summary>
        /// Starts true, so a run in which the invalid-group prompt is never shown keeps this value.
        /// </summary>
        private bool _continueAfterInvalidPanelGroupThisSolve = true;

        private int mPanelsInSequence = 8;

        private bool mDeterminateProgressActive = false;
        private int mDeterminateProgressCount = 0;
        private int mDeterminateProgressTotal = 0;

        private StringHomeRunCmd mStringHomeRunCmd;
        private int mStringNumber;

        private bool mAddAll;

        private List<string> _deepSearchJobIds = new List<string>();
        private HashSet<int> _lastStragglerPieces = new HashSet<int>();
        private HashSet<int> _lastAcceptedNoAnswerPieces = new HashSet<int>();

        private const string InverterPlacementEndpoint = "https://api.placement-service.example/inverter-placement";
        private const int PreferredInverterPlacementBatchSize = 175;
        private const int MaxParallelInverterPlacementRequests = 8;
        private const string InverterPlacementFallbackMarker = "AUTO_PLACED_NOT_OPTIMIZED";

        // Internal so LeafSolarCommands can read the latch without making it public.
        // Defaults to null = unset (no run has set it yet).
        internal static bool? PendingPlaceAsL2 { get; set; } = null;
        // Set true by a starter-defaults retry loop right before calling SolveBranch(),
        // then auto-cleared inside ChooseDevicePlacementMethodIfAsked after the placement
        // prompt is skipped once. Lets retries get a fresh cloud placement attempt without
        // re-asking the user "place strings smartly" on every retry.
        internal static bool ForceCloudDevicePlacementOnce { get; set; } = false;
        /// <summary>
        /// Sets the static BranchVerbose flag from saved settings, so building any instance resets
        /// verbosity for all code that reads that flag.
        /// </summary>
        public BranchCmd(bool debug)
        {
            mDebug = debug;
            BranchVerbose.Enabled = ObteVio.Properties.Settings.Default.BranchVerboseEnabled;
            mStringHomeRunCmd = new StringHomeRunCmd(false);
        }

        /// <summary>
        /// Verbose mode sends the message to the command line and stops there. Otherwise it appends
        /// the message to the error log file instead of the command line.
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
                // FileMode.Open needs the log to exist already; if it does not, the exception is
                // swallowed and the message is lost. FileShare.ReadWrite lets other writers keep
                // the same log open meanwhile.
                using (var stream = new FileStream(ObteVio.Diagnostics.ErrorLogger.GetLogPath(), FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                {
                    // Seeking to the end makes the write an append rather than an overwrite of the
                    // log's start.
                    stream.Seek(0L, SeekOrigin.End);
                    using (var writer = new StreamWriter(stream))
                    {
                        // Leading CR/LF used to space command-line output are stripped, so the log
                        // gets no blank lines.
                        writer.WriteLine(message.TrimStart('\r', '\n'));
                    }
                }
            }
            catch (System.Exception)
            {
                // Diagnostics must never affect stringing solves.
            }
        }

        public static string FormatPanelGroupsSolveStartMessage(int panelGroupCount)
        {
            return $"[Solve] Solving {panelGroupCount} panel group(s).";
        }

        public static string FormatPanelGroupsSolveRouteMessage(int panelGroupCount, string groupLabel, string solverName)
        {
            return $"[Solve] {panelGroupCount} {groupLabel} group(s): using {solverName} solver.";
        }

        /// <summary>
        /// The filter matches only INSERT entities, adds a layer test only when a non-blank layer
        /// name is given, and with a null or whitespace name matches any layer.
        /// </summary>
        public static TypedValue[] BuildSolarEdgePanelGroupSelectionFilter(string panelGroupLayerName)
        {
            List<TypedValue> filter = new List<TypedValue> { new TypedValue((int)DxfCode.Start, "INSERT") };
            if (!string.IsNullOrWhiteSpace(panelGroupLayerName))
            {
                filter.Add(new TypedValue((int)DxfCode.LayerName, panelGroupLayerName));
            }
            // The backtick escapes the first asterisk in AutoCAD wildcard matching, so this
            // matches block names that begin with a literal "*U", which are the anonymous blocks
            // that CreatePanelGroups defines.
            filter.Add(new TypedValue((int)DxfCode.BlockName, "`*U*"));
            return filter.ToArray();
        }

        /// <summary>
        /// Logs the state to the forensics log first, then echoes it to the command line. A null
        /// stopwatch reports 0 ms.
        /// </summary>
        private void LogStep4OptimizationForensics(string eventName, int currentInverterCount, int stringsAssigned, int stringsRemaining,
            int stringsPerInverter, int totalStrings, System.Diagnostics.Stopwatch stopwatch, string detail = null)
        {
            long elapsedMilliseconds = stopwatch?.ElapsedMilliseconds ?? 0L;
            ObteVio.Diagnostics.Step4OptimizationForensics.LogState(
                eventName,
                currentInverterCount,
                stringsAssigned,
                stringsRemaining,
                stringsPerInverter,
                totalStrings,
                elapsedMilliseconds,
                detail);

            try
            {
                // InvariantCulture keeps number formatting the same whatever the machine locale.
                mWriter?.WriteMessage(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "\n[Step4OptimizationForensics] event={0} current_inverter_count={1} strings_assigned={2} strings_remaining={3} strings_per_inverter={4} total_strings={5} elapsed_ms={6} log={7}",
                    eventName, currentInverterCount, stringsAssigned, stringsRemaining, stringsPerInverter, totalStrings, elapsedMilliseconds, ObteVio.Diagnostics.Step4OptimizationForensics.GetLogPath()));
            }
            catch (System.Exception ex)
            {
                // A failure of the command-line echo is recorded as a marker in the forensics log
                // instead of being thrown, so logging cannot stop the caller.
                ObteVio.Diagnostics.Step4OptimizationForensics.FlushMarker("writer-failed:" + eventName + ":" + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Adds up the entry counts of every list in the map. A null map or null lists count as
        /// zero, so {1:[a,b], 2:null, 3:[c]} gives 3.
        /// </summary>
        private static int CountMappedStep4Strings(Dictionary<int, List<Dictionary<string, string>>> stringToInverterMap)
        {
            if (stringToInverterMap == null)
            {
                return 0;
            }

            int count = 0;
            foreach (var kvp in stringToInverterMap)
            {
                if (kvp.Value != null)
                {
                    count += kvp.Value.Count;
                }
            }

            return count;
        }

        // Offers sign-in and, if accepted, posts the login command into the active
        // document's input queue rather than opening a nested dialog from inside the solver.
        private static void OfferLeafLoginFromAuthGate()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document the offer is skipped silently.
            if (doc == null) return;

            using (var signInDialog = new AuthSignInRequiredDialog())
            {
                if (signInDialog.ShowDialog() == DialogResult.OK)
                {
                    // The two escape characters cancel any running command before LEAFLOGIN is
                    // typed. The string is queued to run after the current code returns, with
                    // command echo off.
                    doc.SendStringToExecute("\x1b\x1bLEAFLOGIN\n", true, false, false);
                }
            }
        }

        /// <summary>
        /// Order matters here: the layer prompt, then selection and grouping, then parallel
        /// precompute, then serial block writes, then parallel JSON, then a batch save. Each stage
        /// reads what the previous one left in the instance fields.
        /// </summary>
        public void CreatePanelGroups(bool demo = false)
        {
            base.SetInstallationDesign();

            // Cancelling the layer prompt returns before anything is drawn or saved.
            if (!PromptForNewPanelLayer())
            {
                mWriter.WriteMessage("\nPanel layer selection cancelled.");
                return;
            }

            // When no groups form, the progress bar is closed and drawing properties are still
            // saved before returning.
            if (SelectAndGroupPanels(demo) <= 0)
            {
                CloseDeterminateProgress();
                mDrawingProperties.Save();
                return;
            }

            // mGroupLayer may already be present if a prior solve's CreateBlockIfItDoesntExist
            // persisted the "xxx BlockGroups" layer into the DB symbol table. Force-load its
            // current properties (color/plot settings) at the start of the block creation.
            mGroupLayer = AcadCommandBase.GetLayer(mDb, mSettings.PanelGroupLayer, 3);

            // A deterministic flattening keeps group order stable, so the index i in the
            // precompute, block-write and serialize arrays refers to the same group every time.
            List<PanelGroup> allGroups = BranchCmdCore.FlattenAngleGroupedListDeterministic(mPanelsAngleGroupedDictionaryList);
            if (mDisplayProgress) ProgressRestart(allGroups.Count, "Defining panel groups");

            // Capture application state on the calling thread once; passed into the
            // parallel precompute so worker threads don't read Properties.Settings /
            // Application.GetSystemVariable (thread-unsafe).
            double alignmentTolerance = mDrawingProperties.Default.AlignmentTolerance;
            int numPanelsInSequence = ResolveEffectiveNumPanelsInSequence();
            string installDesign = mInstallationDesign;
            string dwgName = "";
            // If DWGNAME cannot be read, the name stays empty and the precompute still runs.
            try { dwgName = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DWGNAME") as string ?? ""; } catch { }

            // Phase 1: parallel precompute. Config / jig / module detect / offset / matrix
            // param prep are all pure per-group work — safe off the main thread.
            BranchCmdCore.GroupPrecompData[] precomputed = new BranchCmdCore.GroupPrecompData[allGroups.Count];
            try
            {
                // Each iteration writes only its own slot of precomputed, so the array fills
                // without locking.
                System.Threading.Tasks.Parallel.For(0, allGroups.Count, i =>
                {
                    precomputed[i] = BranchCmdCore.PrecomputeGroup(
                        allGroups[i], alignmentTolerance, numPanelsInSequence,
                        installDesign, dwgName, null);
                });
            }
            catch (AggregateException agg)
            {
                // Only the first inner exception is reported. The progress bar is closed before
                // the original exception is rethrown.
                var inner = agg.Flatten().InnerExceptions.Count > 0 ? agg.Flatten().InnerExceptions[0] : agg;
                mWriter?.WriteMessage("\nERROR: panel-group precompute failed: " + inner.GetType().Name + ": " + inner.Message);
                CloseDeterminateProgress();
                throw;
            }

            List<PanelGroupData> panelGroupDataList = new List<PanelGroupData>();
            // The colour counter starts from the drawing's saved value. It advances once for each
            // group with more than one panel and is written back near the end.
            App.mColorCtr = mDrawingProperties.Default.PanelGroupColour;

            // Half the effective panel gap, raised by 5 percent, is passed to CreatePolyline for
            // every panel; for example a gap of 0.02 gives 0.0105.
            double modPlusReduction = PanelGapRule.Effective(base.BranchMaxOffsetOverride, mDrawingProperties.Default.BranchMaxOffset) / 2d * 1.05;
            // Serial block write — AutoCAD objects (BlockReferences, Regions, Lines, etc.) must be
            // added on the main thread. Heavy per-group work already done in parallel above.
            double pgHeaderHeight = VisualSize(ModuleVisualElement.PanelGroupLabelText);
            double numbersCircleWidth = VisualSize(ModuleVisualElement.TrackerOutlineWidth);

            // Each transaction commits up to 20 groups. 45 groups run as 0–19, 20–39 and 40–44,
            // and a cancel between batches keeps the batches already committed.
            const int kTxnBatchSize = 20;
            for (int batchStart = 0; batchStart < precomputed.Length; batchStart += kTxnBatchSize)
            {
                int batchEnd = Math.Min(batchStart + kTxnBatchSize, precomputed.Length);

                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord btr = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                    for (int idx = batchStart; idx < batchEnd; idx++)
                    {
                        var pg = precomputed[idx];
                        PanelGroup panelGroup = pg.panelGroup;
                        ObjectId groupBlockId = ObjectId.Null;
                        string groupName = "";

                        // Single-panel groups get no block: their block id stays Null, their name
                        // stays empty and the colour counter does not move, yet they are still
                        // added to the data list below.
                        if (panelGroup.mPanels.Count > 1)
                        {
                            // The modulo cycles through the colour palette, so counter values past
                            // its length wrap back to the start.
                            int nColor = mColorArr[App.mColorCtr % mColorArr.Length];

                            DBObjectCollection collection = new DBObjectCollection();
                            foreach (Panel p in panelGroup.mPanels)
                            {
                                Polyline pline = p.CreatePolyline(mDb, mInstallationDesign, modPlusReduction, 3);
                                if (pline != null) collection.Add(pline);
                            }

                            // The panel polylines are only inputs to region creation. They are
                            // never added to the database, so they are disposed right after.
                            DBObjectCollection regionCollection = Autodesk.AutoCAD.DatabaseServices.Region.CreateFromCurves(collection);
                            foreach (DBObject tempCurve in collection) tempCurve.Dispose();
                            // With no regions no block is drawn, but the colour counter below
                            // still advances for this group.
                            if (regionCollection.Count > 0)
                            {
                                List<Autodesk.AutoCAD.DatabaseServices.Region> organisedRegions = new List<Autodesk.AutoCAD.DatabaseServices.Region>();
                                foreach (DBObject dbObject in regionCollection)
                                    organisedRegions.Add(dbObject as Autodesk.AutoCAD.DatabaseServices.Region);

                                // Unites regions in pairs on each pass, merging the second region
                                // of a pair into the first and disposing the second. Five regions
                                // go 5 → 3 → 2 → 1, so the loop ends with one combined region.
                                while (organisedRegions.Count > 1)
                                {
                                    var newRegions = new List<Autodesk.AutoCAD.DatabaseServices.Region>();
                                    for (int j = 0; j < organisedRegions.Count; j += 2)
                                    {
                                        if (j + 1 < organisedRegions.Count)
                                        {
                                            organisedRegions[j].BooleanOperation(BooleanOperationType.BoolUnite, organisedRegions[j + 1]);
                                            organisedRegions[j + 1].Dispose();
                                            newRegions.Add(organisedRegions[j]);
                                        }
                                        else newRegions.Add(organisedRegions[j]);
                                    }
                                    organisedRegions = newRegions;
                                }

                                Autodesk.AutoCAD.DatabaseServices.Region uniteDIFFRegion = organisedRegions[0];

                                ObjectId blockDefinitionR = ObjectId.Null;
                                BlockTableRecord newBlockDef = null;
                                List<Point2d> lineRegions = new List<Point2d>();
                                using (Brep brep = new Brep(uniteDIFFRegion))
                                {
                                    // The block table was opened for read, so it must be upgraded
                                    // before the new definition is added.
                                    if (!bt.IsWriteEnabled) bt.UpgradeOpen();
                                    newBlockDef = new BlockTableRecord();
                                    // A name of "*U" makes AutoCAD create an anonymous block and
                                    // give it a unique name, which the selection filter above
                                    // matches.
                                    newBlockDef.Name = "*U";

                                    // The origin equals the insertion point used for the reference
                                    // below, so outline points kept in world coordinates appear
                                    // where the panels are.
                                    newBlockDef.Origin = pg.extentsCentrePt.as3d();

                                    blockDefinitionR = bt.Add(newBlockDef);
                                    tr.AddNewlyCreatedDBObject(newBlockDef, true);

                                    // Each face loop becomes one polyline. Only edges whose curve
                                    // converts to a Line are used, and other edge types are
                                    // skipped. The first line supplies both end vertices and later
                                    // lines are joined on, while every vertex is also kept in
                                    // lineRegions for label placement.
                                    foreach (Autodesk.AutoCAD.BoundaryRepresentation.Face face in brep.Faces)
                                    {
                                        foreach (var loop in face.Loops)
                                        {
                                            Polyline overallPoly = null;
                                            foreach (Autodesk.AutoCAD.BoundaryRepresentation.Edge edge in loop.Edges)
                                            {
                                                Autodesk.AutoCAD.Geometry.ExternalCurve3d curve = edge.Curve as ExternalCurve3d;
                                                if (curve != null)
                                                {
                                                    Autodesk.AutoCAD.DatabaseServices.Curve convertedCurve =
                                                        Autodesk.AutoCAD.DatabaseServices.Curve.CreateFromGeCurve(curve.NativeCurve)
                                                        as Autodesk.AutoCAD.DatabaseServices.Line;
                                                    if (convertedCurve != null)
                                                    {
                                                        if (overallPoly == null)
                                                        {
                                                            overallPoly = new Polyline();
                                                            overallPoly.AddVertexAt(0, convertedCurve.StartPoint.as2d(), 0.0, 0.0, 0.0);
                                                            overallPoly.AddVertexAt(1, convertedCurve.EndPoint.as2d(), 0.0, 0.0, 0.0);
                                                            lineRegions.Add(convertedCurve.StartPoint.as2d());
                                                            lineRegions.Add(convertedCurve.EndPoint.as2d());
                                                        }
                                                        else
                                                        {
                                                            lineRegions.Add(convertedCurve.EndPoint.as2d());
                                                            overallPoly.JoinEntity(convertedCurve);
                                                            convertedCurve.Dispose();
                                                        }
                                                    }
                                                }
                                            }
                                            if (overallPoly != null)
                                            {
                                                // ByBlock colour lets the reference's colour index
                                                // set the outline colour, and the width comes from
                                                // the tracker outline visual size.
                                                overallPoly.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
                                                overallPoly.ConstantWidth = numbersCircleWidth;
                                                newBlockDef.AppendEntity(overallPoly);
                                                tr.AddNewlyCreatedDBObject(overallPoly, true);
                                            }
                                        }
                                    }
                                }

                                // The united region was only read through the Brep and never added
                                // to the database, so it is disposed here.
                                uniteDIFFRegion.Dispose();

                                // Finds the largest of each outline vertex's distance to xAxis
                                // multiplied by the side from FindSide. Values 2, −5 and 3 give 3,
                                // the distance at which the label is placed beyond the outline.
                                double? angleMaxToMin = null;
                                foreach (Point2d pt in lineRegions)
                                {
                                    double stringAngle = pg.xAxis.GetDistanceTo(pt) * pt.FindSide(pg.xAxis);

                                    if (angleMaxToMin.HasValue)
                                    {
                                        if (!(stringAngle > angleMaxToMin.Value)) continue;
                                        angleMaxToMin = stringAngle;
                                    }
                                    else angleMaxToMin = stringAngle;
                                }
                                // The number comes from a drawing-wide counter that is incremented
                                // below, so group names continue from earlier runs.
                                groupName = "Group " + mDrawingProperties.Default.PanelGroupNumber;

                                string line0String = groupName + " [" + panelGroup.mPanels.Count + "] : " + pg.remainderLine1;
                                // The header height is fitted to the outline's extent along the
                                // row angle and to the longer of the two label lines.
                                double groupHeaderSize = GroupHeaderSize.Fit(
                                    pgHeaderHeight,
                                    BranchCmdCore.GroupHeaderExtent(lineRegions, pg.rowAngle),
                                    Math.Max(line0String.Length, pg.remainderLine2.Length));

                                Point2d centrePoint2D = new Point2d(0, 0);
                                // The label centre moves perpendicular to the row by the farthest
                                // vertex distance plus half a header height. With no vertices it
                                // stays at the origin point.
                                if (angleMaxToMin.HasValue)
                                    centrePoint2D = pg.extentsCentrePt.Polar(pg.rowAngle + Math.PI / 2, angleMaxToMin.Value + groupHeaderSize / 2);
                                double rotAngle = pg.rowAngle.AngleRationalise();
                                // After AngleRationalise, angles strictly between 90° and 270° are
                                // turned by 180° so the text is not upside down; for example 200°
                                // becomes 20°.
                                if (rotAngle > Math.PI / 2 && rotAngle < Math.PI * 3 / 2)
                                    rotAngle -= Math.PI;

                                // The two offsets put the Name line above the centre point and the
                                // Detail line below it.
                                var (up, low) = PlacementClearance.GroupLabelOffsets(groupHeaderSize);

                                AttributeDefinition attDef0 = new AttributeDefinition();
                                attDef0.SetDatabaseDefaults();
                                attDef0.LayerId = mDb.LayerZero;
                                attDef0.Justify = AttachmentPoint.BottomCenter;
                                attDef0.AlignmentPoint = centrePoint2D.as3d();
                                attDef0.Tag = "Name";
                                attDef0.TextString = line0String;
                                attDef0.Rotation = rotAngle;
                                attDef0.Color = Color.FromColorIndex(ColorMethod.ByAci, 7);
                                attDef0.Height = groupHeaderSize;
                                attDef0.IsMTextAttributeDefinition = false;
                                // The final alignment point adds the upper offset, so the
                                // bottom-centred Name text sits above the centre point.
                                attDef0.AlignmentPoint = new Point2d(centrePoint2D.X, centrePoint2D.Y + up).as3d();
                                newBlockDef.AppendEntity(attDef0);
                                tr.AddNewlyCreatedDBObject(attDef0, true);

                                AttributeDefinition attDef1 = new AttributeDefinition();
                                attDef1.SetDatabaseDefaults();
                                attDef1.LayerId = mDb.LayerZero;
                                attDef1.Justify = AttachmentPoint.TopCenter;
                                // Top-centred at the lower offset, the Detail text hangs below the
                                // centre point, opposite the Name line.
                                attDef1.AlignmentPoint = new Point2d(centrePoint2D.X, centrePoint2D.Y + low).as3d();
                                attDef1.Tag = "Detail";
                                attDef1.TextString = pg.remainderLine2;
                                attDef1.Rotation = rotAngle;
                                attDef1.Color = Color.FromColorIndex(ColorMethod.ByAci, 7);
                                attDef1.Height = groupHeaderSize;
                                attDef1.IsMTextAttributeDefinition = false;
                                newBlockDef.AppendEntity(attDef1);
                                tr.AddNewlyCreatedDBObject(attDef1, true);

                                // The counter advances once for each block definition created,
                                // before the reference is inserted.
                                mDrawingProperties.Default.PanelGroupNumber++;
                                if (blockDefinitionR != ObjectId.Null)
                                {
                                    // The reference is inserted at the definition's origin and
                                    // takes the cycled colour and the panel-group layer.
                                    BlockReference blockRef = new BlockReference(pg.extentsCentrePt.as3d(), blockDefinitionR);
                                    blockRef.ColorIndex = nColor;
                                    blockRef.LayerId = mGroupLayer;
                                    btr.AppendEntity(blockRef);
                                    tr.AddNewlyCreatedDBObject(blockRef, true);

                                    groupBlockId = blockRef.Id;

                                    // Attribute references are not added when a BlockReference is
                                    // made in code. Each definition is copied through the block
                                    // transform and appended so the labels show on the reference.
                                    AttributeReference attRef0 = new AttributeReference();
                                    attRef0.SetAttributeFromBlock(attDef0, blockRef.BlockTransform);
                                    attRef0.ColorIndex = 7;
                                    blockRef.AttributeCollection.AppendAttribute(attRef0);
                                    tr.AddNewlyCreatedDBObject(attRef0, true);

                                    AttributeReference attRef1 = new AttributeReference();
                                    attRef1.SetAttributeFromBlock(attDef1, blockRef.BlockTransform);
                                    attRef1.ColorIndex = 7;
                                    blockRef.AttributeCollection.AppendAttribute(attRef1);
                                    tr.AddNewlyCreatedDBObject(attRef1, true);
                                }
                            }
                            App.mColorCtr++;
                        }

                        // This also prints for single-panel groups, whose name is empty.
                        mWriter.WriteMessage($"\n{groupName} Matrix Rows: {pg.rowCount} Columns: {pg.columnCount}");

                        // Single-panel groups are stored with ObjectId.Null as their block id.
                        PanelGroupData pgData = new PanelGroupData(groupBlockId);
                        pgData.matrixJson = pg.matrixJson;
                        pgData.panelGroupJson = pg.panelGroupJson;
                        panelGroupDataList.Add(pgData);

                        ProgressUpdate(1);
                        // A cancel stops the current batch, but the transaction still commits the
                        // groups already drawn in it. The outer check then stops any further
                        // batches.
                        if (HasCancelled()) break;
                    }

                    tr.Commit();
                }
                if (HasCancelled()) break;
            }

            // Phase 2: parallel JSON serialize (each group is independent).
            string[] preSerializedMatrixJson = new string[panelGroupDataList.Count];
            string[] preSerializedPanelGroupJson = new string[panelGroupDataList.Count];
            // Each iteration serializes only its own group into its own slot. Both arrays stay
            // index-aligned with panelGroupDataList for the batch save.
            System.Threading.Tasks.Parallel.For(0, panelGroupDataList.Count, i =>
            {
                preSerializedMatrixJson[i] = Newtonsoft.Json.JsonConvert.SerializeObject(panelGroupDataList[i].matrixJson);
                preSerializedPanelGroupJson[i] = Newtonsoft.Json.JsonConvert.SerializeObject(panelGroupDataList[i].panelGroupJson);
            });

            SaveBlockGroupDataBatchPreSerialized(panelGroupDataList, preSerializedMatrixJson, preSerializedPanelGroupJson);

            // Saving the advanced counter lets the next run carry on the colour cycle.
            mDrawingProperties.Default.PanelGroupColour = App.mColorCtr;
            mDrawingProperties.Save();

            CloseDeterminateProgress();

            mDrawingProperties.Save();
        }

        /// <summary>
        /// Zone-aware version of CreatePanelGroups. Iterates electrical zones from ElectricalZones,
        /// temporarily applies each zone's NumPanelsInSequence, groups its panels, and restores
        /// the original values afterwards.
        /// Returns the handles of the panel groups created across all zones.
        /// </summary>
        public System.Collections.Generic.List<string> CreatePanelGroupsForZones()
        {
            var processed = new System.Collections.Generic.List<string>();
            base.SetInstallationDesign();

            var zones = mDrawingProperties.Default.ElectricalZones;
            // With no zones this falls back to the manual flow and returns an empty list, so the
            // caller gets no handles even if groups were made.
            if (zones == null || zones.Count == 0)
            {
                mWriter.WriteMessage("\nNo electrical zones defined - falling back to manual selection.");
                CreatePanelGroups();
                return processed;
            }

            // mGroupLayer may already be present if a prior solve's CreateBlockIfItDoesntExist
            // persisted the "xxx BlockGroups" layer into the DB symbol table. Force-load its
            // current properties (color/plot settings) at the start of the block creation.
            mGroupLayer = AcadCommandBase.GetLayer(mDb, mSettings.PanelGroupLayer, 3);

            // Kept so that zones with no PanelsInSequence of their own use the original value
            // rather than the previous zone's, and so the setting can be restored after the loop.
            int savedPanelsInSequence = mSettings.NumPanelsInSequence;

            foreach (var zone in zones)
            {
                if (zone.PanelHandles == null || zone.PanelHandles.Count == 0)
                {
                    mWriter.WriteMessage($"\nZone \"{zone.Name}\": no panels assigned, skipping.");
                    continue;
                }

                mWriter.WriteMessage($"\n── Zone \"{zone.Name}\": {zone.PanelHandles.Count} panels ──");

                if (zone.PanelsInSequence > 0)
                    mSettings.NumPanelsInSequence = zone.PanelsInSequence;
                else
                    mSettings.NumPanelsInSequence = savedPanelsInSequence;

                // The grouping dictionary is reset for each zone, so groups from one zone do not
                // carry into the next. The progress display is turned off for zone runs.
                mPanelsAngleGroupedDictionaryList = new List<Dictionary<string, PanelGroup>>();
                mDisplayProgress = false;

                List<string> resolvedZoneHandles = new List<string>();
                int missingZoneHandles = 0;
                using (Transaction tr = mDb.TransactionManager.StartTransaction())
                {
                    // Composite lookups are cached for the whole zone inside this transaction,
                    // with handles compared case-insensitively.
                    var compositeRectCache = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, Rectangle>>(StringComparer.OrdinalIgnoreCase);
                    foreach (string handle in zone.PanelHandles)
                    {
                        // A handle counts as resolvable if it is a composite handle with a
                        // rectangle, or a plain handle that maps to a live, unerased entity. Any
                        // exception counts it as missing.
                        bool resolvable = false;
                        try
                        {
                            if (HandleResolver.IsCompositeHandle(handle))
                            {
                                resolvable = ResolveCompositePanelRectangle(tr, handle, compositeRectCache) != null;
                            }
                            else
                            {
                                ObjectId id = HandleResolver.GetObjectIdFromHandle(mDb, handle);
                                resolvable = !id.IsNull && id.IsValid && !id.IsErased && tr.GetObject(id, OpenMode.ForRead) is Entity;
                            }
                        }
                        catch { }

                        // Resolved handles are trimmed before grouping, and the rest are counted
                        // for one summary message per zone.
                        if (resolvable)
                            resolvedZoneHandles.Add(handle.Trim());
                        else
                            missingZoneHandles++;
                    }
                    tr.Commit();
                }
                if (missingZoneHandles > 0)
                    mWriter.WriteMessage($"\nZone \"{zone.Name}\": {missingZoneHandles} panel reference(s) could not be resolved and were skipped");

                // The offset override is cleared and derived again from this zone's panels, so one
                // zone's gap does not spill into the next. It is cleared once more after the loop.
                BranchMaxOffsetOverride = null;
                AutoDeriveBranchMaxOffsetFromPanels(resolvedZoneHandles, 1d);
                int groupCount = SelectAndGroupPanelsFromHandles(resolvedZoneHandles);
                // A zone that forms no groups is reported and skipped, and the remaining zones
                // still run.
                if (groupCount <= 0)
                {
                    mWriter.WriteMessage($"\nZone \"{zone.Name}\": no groups formed.");
                    continue;
                }

                List<string> zoneGroupHandles = BuildAndSaveGroupsForZone(zone.Name);
                processed.AddRange(zoneGroupHandles);
                mWriter.WriteMessage($"\nZone \"{zone.Name}\": created {zoneGroupHandles.Count} panel group(s).");
            }

            BranchMaxOffsetOverride = null;
            // The original panels-in-sequence value is restored before saving, so per-zone values
            // are not persisted.
            mSettings.NumPanelsInSequence = savedPanelsInSequence;
            mSettings.Save();
            mDrawingProperties.Save();

            mWriter.WriteMessage($"\n\nTotal: {processed.Count} panel group(s) created across {zones.Count} zone(s).");
            return processed;
        }

        /// <summary>
        /// Static, so the last auto-fill snapshot is shared across all BranchCmd instances for the
        /// session.
        /// </summary>
        static Dictionary<string, AutoFillSnapshotEntry> _lastAutoFillSnapshot = null;

        /// <summary>
        /// True only when a snapshot exists and holds at least one entry.
        /// </summary>
        public static bool HasAutoFillSnapshot => _lastAutoFillSnapshot != null && _lastAutoFillSnapshot.Count > 0;
    }
}
