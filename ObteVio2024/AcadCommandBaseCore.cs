/*
 * Identifies solar-panel outlines in an AutoCAD drawing and turns them into a PanelDef holding
 * centre, size, base angle and layer, plus layer, handle and pacing helpers for derived command
 * classes. ChoosePanelDefinition is the entry point: for a block reference it walks nested blocks
 * and polylines via ExtractRectanglesFromBlock, keeps the most common rectangle size with
 * FilterForBiggestGroup, and builds the definition from one rectangle, falling back to
 * PanelBlockDefinition for a block that is itself a single rectangle. A lone rectangular polyline
 * goes straight to PanelPolylineDefinition. Every database read goes through the caller's
 * Transaction, and the progress, cancel and UI-pump hooks are virtual no-ops that host subclasses
 * replace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;


using Test1.Telemetry;
using Autodesk.AutoCAD.Colors;
using Panel = ObteVio.Panels.Panel;

namespace ObteVio
{
    /// <summary>
    /// Environment-neutral base for command processors.
    /// Shares geometry, layer, handle, and panel-identification logic.
    /// Host adapters override the progress, cancel and UI-pump hooks below.
    /// </summary>
    public class AcadCommandBaseCore
    {
        // ── Fields ───────────────────────────────────────────────────────────
        protected Database mDb;
        /// <summary>
        /// Receives the DEBUG trace that ChoosePanelDefinition writes while it classifies a
        /// selection.
        /// </summary>
        protected IMessageWriter mWriter;
        /// <summary>
        /// Used only to ask whether rack-block extraction should be turned on when a block yields
        /// no panel.
        /// </summary>
        protected IUserPrompt mPrompt;
        /// <summary>
        /// Global settings; ChoosePanelDefinition writes ExtractPanelsFromRackBlocks here as well
        /// as to the drawing properties, so both stores agree.
        /// </summary>
        protected ISettings mSettings;
        protected IDesignState mDesignState;

        // ── Protected Properties ──────────────────────────────────────────────────
        protected IDrawingProperties mDrawingPropsCore;
        /// <summary>
        /// Public and settable by callers; nothing in this class assigns it.
        /// </summary>
        public PanelDef mPanelDef;

        // ── Progress UI (overridden by host adapters) ─────────────
        protected virtual void ProgressRestart(long total, string label) { }
        /// <summary>
        /// With these defaults HasCancelled is always false, so a loop polling it in this base
        /// class runs to completion.
        /// </summary>
        protected virtual void ProgressUpdate(int inc = 1) { }
        protected virtual bool HasCancelled() => false;

        /// <summary>Lets a host pump its UI (e.g. Application.DoEvents) between
        /// batches. No-op here; host adapters override it.</summary>
        protected virtual void PumpUi() { }

        /// <summary>
        /// Raw Stopwatch ticks, not milliseconds; pass this as the starting lastPumpTimestamp for
        /// PumpUiIfDue, which compares in the same units.
        /// </summary>
        protected long PumpTimestamp() => Stopwatch.GetTimestamp();

        /// <summary>Calls PumpUi once at least <paramref name="iterationInterval"/>
        /// iterations and <paramref name="minMilliseconds"/> milliseconds have
        /// passed since the last pump.</summary>
        protected void PumpUiIfDue(ref int iterationsSincePump, ref long lastPumpTimestamp, int iterationInterval = 256, int minMilliseconds = 250)
        {
            // Both counters are owned by the caller's loop and passed by ref, so several loops can
            // pace themselves independently.
            iterationsSincePump++;
            // Math.Max clamps a zero or negative interval to 1, so the time check then runs on
            // every call.
            if (iterationsSincePump < Math.Max(1, iterationInterval)) return;

            long now = Stopwatch.GetTimestamp();
            // Ticks are converted to milliseconds with Stopwatch.Frequency; for example 2,500,000
            // ticks at 10,000,000 per second gives 250 ms.
            double elapsedMs = (now - lastPumpTimestamp) * 1000.0 / Stopwatch.Frequency;
            // When time has not elapsed the counter is not reset, so with the defaults call 256
            // finds only 100 ms passed and every later call re-checks the clock until 250 ms is
            // reached.
            if (elapsedMs < Math.Max(1, minMilliseconds)) return;

            // Resetting both values only here means a pump needs both thresholds met since the
            // previous pump.
            iterationsSincePump = 0;
            lastPumpTimestamp = now;
            PumpUi();
        }

        // ── Constructor ───────────────────────────────────────────────────────
        protected AcadCommandBaseCore(
            Database db,
            IMessageWriter writer,
            IUserPrompt prompt,
            ISettings settings,
            IDesignState designState,
            IDrawingProperties drawingProps)
        {
            // References are stored as given, with no null checks; every helper that writes
            // messages or reads drawing properties assumes they are set.
            mDb = db;
            mWriter = writer;
            mPrompt = prompt;
            mSettings = settings;
            mDesignState = designState;
            mDrawingPropsCore = drawingProps;
        }

        // =====================================================================
        // HELPERS: Handle/ObjectId resolution
        // =====================================================================

        public static ObjectId GetObjectIdFromHandle(Database db, string handle)
        {
            // Plain pass-through to HandleResolver; ResolveCompositePanelRectangle uses the same
            // resolver for composite handles.
            return HandleResolver.GetObjectIdFromHandle(db, handle);
        }

        // =====================================================================
        // HELPERS: Panel extraction
        // =====================================================================

        protected PanelDef ChoosePanelDefinition(
            Transaction tr,
            ObjectId id,
            string installationDesign)
        {
            // Stays null for any entity that is neither a block reference nor a rectangular
            // polyline, and for the rack-block prompt path.
            PanelDef panelDef = null;

            // The same id is cast two ways; at most one cast succeeds, and the block test runs
            // first.
            BlockReference brPanel = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
            Polyline plPanel = tr.GetObject(id, OpenMode.ForRead) as Polyline;

            if (brPanel != null)
            {
                BlockTableRecord gbtr = tr.GetObject(brPanel.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                List<Rectangle> rectangles = new List<Rectangle>();

                mWriter.WriteMessage($"\n=== DEBUG: Extracting from block {brPanel.Name} (Handle: {brPanel.Handle}) ===");
                mWriter.WriteMessage($"\nExtractPanelsFromRackBlocks setting: {mDrawingPropsCore.ExtractPanelsFromRackBlocks}");

                // The block's own handle seeds the composite handles, and the size argument is
                // passed as null.
                rectangles = ExtractRectanglesFromBlock(tr, brPanel, brPanel.Handle.ToString(), null);
                mWriter.WriteMessage($"\nBefore filtering: {rectangles.Count} rectangles");

                // Diagnostic only: prints each size group largest first so the trace shows which
                // group FilterForBiggestGroup will keep.
                foreach (var sizeGroup in rectangles.GroupBy(r => r.mSize).OrderByDescending(g => g.Count()))
                {
                    mWriter.WriteMessage($"\n  GROUP: {sizeGroup.Count()} rectangles of size {sizeGroup.Key}");
                }

                // Keeps only the rectangles sharing the most common size, discarding frames or
                // rails drawn at other sizes.
                rectangles = FilterForBiggestGroup(rectangles);
                mWriter.WriteMessage($"\nAfter filtering: {rectangles.Count} rectangles");
                if (rectangles.Count > 0)
                    mWriter.WriteMessage($"\n  Kept size: {rectangles.First().mSize}");

                // More than one same-sized rectangle is treated as an array of panels, and the
                // first one serves as the template for the definition.
                if (rectangles.Count > 1)
                {
                    mWriter.WriteMessage($"\n>>> This is a BLOCK ARRAY with {rectangles.Count} panels");
                    Rectangle first = rectangles.First();
                    // AsPolyline yields a temporary polyline built from the rectangle, so the
                    // definition is computed in drawing space before the conversion below.
                    panelDef = PanelPolylineDefinition(tr, first.AsPolyline(), installationDesign);
                    if (panelDef == null) return null;

                    // The rectangle was extracted in drawing space; express the
                    // definition's centre and base angle in the block's own frame.
                    BlockPanelFrame.ToBlockRelative(panelDef.mCentre.X, panelDef.mCentre.Y, panelDef.mBaseAngle,
                        brPanel.Position.X, brPanel.Position.Y, brPanel.Rotation,
                        brPanel.ScaleFactors.X, brPanel.ScaleFactors.Y,
                        out double cx, out double cy, out double cangle);
                    panelDef.mCentre = new Point2d(cx, cy);
                    panelDef.mBaseAngle = cangle;
                    mWriter.WriteMessage($"\n  Panel definition converted to the block frame (base angle {(cangle * 180.0 / Math.PI).ToString("F1", System.Globalization.CultureInfo.InvariantCulture)} deg).");
                    panelDef.mIsFromArray = true;
                    // mSize records the kept group's size, which the single-rectangle branch below
                    // does not set.
                    panelDef.mSize = rectangles.First()?.mSize;

                    // The layer is taken from the block reference, overriding the layer
                    // PanelPolylineDefinition read from the temporary polyline.
                    LayerTableRecord ltr = tr.GetObject(brPanel.LayerId, OpenMode.ForRead) as LayerTableRecord;
                    panelDef.mLayerName = ltr.Name;
                }
                else if (rectangles.Count == 1)
                {
                    // The same conversion as the array branch, applied to the one rectangle that
                    // survived filtering.
                    mWriter.WriteMessage($"\n>>> Single rectangle from block array");
                    // A null result here aborts the whole selection instead of falling through to
                    // the rectangular-block test.
                    panelDef = PanelPolylineDefinition(tr, rectangles.First().AsPolyline(), installationDesign);
                    if (panelDef == null) return null;

                    BlockPanelFrame.ToBlockRelative(panelDef.mCentre.X, panelDef.mCentre.Y, panelDef.mBaseAngle,
                        brPanel.Position.X, brPanel.Position.Y, brPanel.Rotation,
                        brPanel.ScaleFactors.X, brPanel.ScaleFactors.Y,
                        out double cx, out double cy, out double cangle);
                    panelDef.mCentre = new Point2d(cx, cy);
                    panelDef.mBaseAngle = cangle;
                    mWriter.WriteMessage($"\n  Panel definition converted to the block frame (base angle {(cangle * 180.0 / Math.PI).ToString("F1", System.Globalization.CultureInfo.InvariantCulture)} deg).");
                    panelDef.mIsFromArray = true;
                }
                else
                {
                    // Reached only when extraction found no rectangle at any nesting level.
                    mWriter.WriteMessage($"\n>>> Checking if single block is rectangular");
                    if (IsRectangular(tr, brPanel.Id))
                    {
                        mWriter.WriteMessage($"\n>>> YES - Single rectangular block");
                        // The block itself is the panel; PanelBlockDefinition measures it from its
                        // largest inner rectangle or its bounding box.
                        panelDef = PanelBlockDefinition(tr, brPanel, installationDesign);
                    }
                    else
                    {
                        mWriter.WriteMessage($"\n>>> NO - Not a rectangular block");

                        // The prompt appears only while rack extraction is off; once it is on, a
                        // non-rectangular block just returns null.
                        if (!mDrawingPropsCore.ExtractPanelsFromRackBlocks)
                        {
                            KeywordPromptOptions kpo = new KeywordPromptOptions
                            {
                                Message = "\nNo panels found. Enable 'Extract Panels from Rack Blocks'? ",
                                DefaultKeyword = "Yes",
                                AllowNone = true
                            };
                            kpo.Keywords.Add("Yes");
                            kpo.Keywords.Add("No");

                            // Any answer other than an OK "Yes", including cancel, leaves both
                            // settings unchanged.
                            KeywordPromptResult kpr = mPrompt.GetKeywords(kpo);

                            if (kpr.Status == PromptResultStatus.OK && kpr.StringResult == "Yes")
                            {
                                // Settings and drawing properties are each saved immediately so
                                // the new value persists, but panelDef is still null, so the user
                                // has to rerun the command.
                                mSettings.ExtractPanelsFromRackBlocks = true;
                                mSettings.Save();
                                mDrawingPropsCore.ExtractPanelsFromRackBlocks = true;
                                mDrawingPropsCore.Save();
                                mWriter.WriteMessage($"\n>>> Enabled 'Extract Panels from Rack Blocks'. Please run the command again.");
                            }
                        }
                    }
                }
            }
            else if (plPanel != null && IsRectangular(tr, plPanel.Id))
            {
                // A closed polyline is accepted only when Rectangle.TryCreateFromPolyline can read
                // a rectangle from it, as IsRectangular checks.
                panelDef = PanelPolylineDefinition(tr, plPanel, installationDesign);
            }

            // Null signals that no panel could be identified; callers must handle it.
            return panelDef;
        }

        /// <summary>
        /// True when the id is a block reference containing at least one rectangle at any nesting
        /// depth, or a polyline that Rectangle accepts; any other entity type gives false.
        /// </summary>
        protected bool IsRectangular(Transaction tr, ObjectId id)
        {
            BlockReference brPanel = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
            Polyline plPanel = tr.GetObject(id, OpenMode.ForRead) as Polyline;

            if (brPanel != null)
            {
                // Only the existence of a rectangle inside the block matters here; its size and
                // position are ignored.
                if (ExtractLargestPolylineFromBlock(tr, brPanel) != null) return true;
            }
            else if (plPanel != null)
            {
                // The Rectangle built for this test is discarded.
                if (Rectangle.TryCreateFromPolyline(plPanel, plPanel.Handle.ToString()) != null) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the id of the named layer, creating it with ACI colour col when absent; col has
        /// no effect on a layer that already exists.
        /// </summary>
        public static ObjectId GetLayer(Database db, string layerName, short col)
        {
            // Apply the "Target Layer Name" mapping (no-op unless the user
            // configured one) before we create or look up the layer.
            layerName = LayerProfileHook.ResolveLayerName(db, layerName);
            // A name that fails symbol validation, even after the profile mapping, is silently
            // replaced by layer "0".
            try { SymbolUtilityServices.ValidateSymbolName(layerName, false); }
            catch { layerName = "0"; }

            ObjectId layerId = ObjectId.Null;

            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                LayerTable lt = trans.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;

                // The table is opened for read and upgraded only when a layer must be added, so a
                // plain lookup never write-opens it.
                if (!lt.Has(layerName))
                {
                    LayerTableRecord ltr = new LayerTableRecord
                    {
                        Name = layerName,
                        IsPlottable = true,
                        Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                            Autodesk.AutoCAD.Colors.ColorMethod.ByAci, col)
                    };
                    // UpgradeOpen must come before Add, since adding to a table opened ForRead
                    // fails.
                    lt.UpgradeOpen();
                    lt.Add(ltr);
                    trans.AddNewlyCreatedDBObject(ltr, true);
                    layerId = ltr.Id;
                }
                else
                {
                    // The indexer returns the existing layer's id, which may be erased if the
                    // layer was purged within this session.
                    layerId = lt[layerName];
                }

                // Committed in both branches, so the new layer stays in the database even if the
                // caller's work later fails.
                trans.Commit();
            }

            return layerId;
        }

        // =====================================================================
        // HELPERS: Geometry / shape detection
        // =====================================================================

        public static PanelDef PanelPolylineDefinition(Transaction tr, Polyline polyline, string installationDesign)
        {
                // A polyline that is not already a clean rectangle is normalised first: Rectangle
                // reads its outline, a temporary polyline is built from it, and the method
                // recurses on that.
                if (polyline != null && !polyline.IsRectangular())
                {
                    Rectangle rect = Rectangle.TryCreateFromPolyline(polyline, polyline.Handle.ToString());
                    if (rect == null) return null;
                    // The temporary polyline is disposed when the recursive call returns; the
                    // PanelDef keeps only copied numbers and a layer name, not the polyline.
                    using (Polyline rectPline = rect.AsPolyline())
                    {
                        rectPline.LayerId = polyline.LayerId;
                        return PanelPolylineDefinition(tr, rectPline, installationDesign);
                    }
                }
            
            // The tolerance governs the parallel and perpendicular checks; edge lengths use a
            // separate absolute 0.001 tolerance.
            Tolerance tolerance = new Tolerance(0.001, 0.001);
            PanelDef panelDef = null;

            if (polyline != null)
            {
                try
                {
                    // Build the edges from the de-duplicated segments so that
                    // collinear vertices do not produce extra edges.
                    var edges = polyline.DedupedLineSegments(0.01);
                    // Exactly four edges after merging collinear segments are required; any other
                    // count leaves panelDef null.
                    if (edges != null && edges.Count == 4)
                    {
                        LineSegment2d seg1 = edges[0];
                        LineSegment2d seg2 = edges[1];
                        LineSegment2d seg3 = edges[2];
                        LineSegment2d seg4 = edges[3];

                        // pt1 and pt3 are opposite corners, so their midpoint is the centre; pt2
                        // and pt4 are read but not used.
                        Point2d pt1 = seg1.StartPoint;
                        Point2d pt2 = seg1.EndPoint;
                        Point2d pt3 = seg2.EndPoint;
                        Point2d pt4 = seg3.EndPoint;

                        // Opposite sides must match within 0.001 drawing units, so a slightly
                        // skewed quadrilateral is rejected outright.
                        if (!seg1.Length.vClose(seg3.Length, 0.001) || !seg2.Length.vClose(seg4.Length, 0.001)) return null;
                        if (!seg1.IsParallelTo(seg3, tolerance) || !seg2.IsParallelTo(seg4, tolerance)) return null;
                        // Checking two adjacent pairs together with the parallel pairs above
                        // ensures all four corners are right angles.
                        if (!seg1.IsPerpendicularTo(seg2, tolerance) || !seg3.IsPerpendicularTo(seg4, tolerance)) return null;

                        panelDef = new PanelDef();
                        panelDef.mBlockName = "*RECTANGLE*";

                        // length and height only pick which side sets the base angle; mWidth and
                        // mHeight below always come from seg1 and seg2 whichever is longer.
                        double length = seg1.Length;
                        double height = seg2.Length;

                        // Worked case: corners (0,0),(2,0),(2,1),(0,1) give length 2 and height 1,
                        // so seg1 sets the angle: 0 for Roof, π/2 otherwise.
                        if (length >= height)
                        {
                            if (installationDesign.Equals(AppConstants.Roof))
                            {
                                panelDef.mBaseAngle = seg1.StartPoint.GetVectorTo(seg1.EndPoint).Angle;
                            }
                            else
                            {
                                panelDef.mBaseAngle = seg1.StartPoint.GetVectorTo(seg1.EndPoint).Angle + Math.PI / 2;
                            }
                        }
                        else
                        {
                            if (installationDesign.Equals(AppConstants.Roof))
                            {
                                panelDef.mBaseAngle = seg2.StartPoint.GetVectorTo(seg2.EndPoint).Angle;
                            }
                            else
                            {
                                panelDef.mBaseAngle = seg2.StartPoint.GetVectorTo(seg2.EndPoint).Angle + Math.PI / 2;
                            }
                        }

                        LayerTableRecord ltr = tr.GetObject(polyline.LayerId, OpenMode.ForRead) as LayerTableRecord;
                        panelDef.mLayerName = ltr.Name;
                        // For a polyline wound from a short side, mWidth is the short dimension
                        // while the base angle follows the long side.
                        panelDef.mWidth = seg1.Length;
                        panelDef.mHeight = seg2.Length;
                        // For the example corners the centre is (1, 0.5).
                        panelDef.mCentre = pt1.MidpointTo(pt3);
                    }
                }
                catch (System.Exception e)
                {
                    // Any exception is recorded and swallowed; the caller sees the value panelDef
                    // held when the exception occurred.
                    Telemetry.TrackException(e, "AcadCommandBaseCore.PanelPolylineDefinition");
                }
            }

            return panelDef;
        }

        /// <summary>Builds a panel definition from a Rectangle's corner points.
        /// Takes no transaction; a Rectangle whose sides are not a true
        /// rectangle yields null.</summary>
        public static PanelDef PanelRectangleDefinition(Rectangle rect, string installationDesign)
        {
            // Uses the same equal-sides, parallel and perpendicular tests as
            // PanelPolylineDefinition.
            PanelDef panelDef = null;
            if (rect != null)
            {
                try
                {
                    Tolerance tolerance = new Tolerance(0.001, 0.001);
                    // Corner order comes from CornerPts, which also receives the design, so seg1
                    // and seg2 follow whatever ordering it returns.
                    var pts = rect.CornerPts(installationDesign);
                    Point2d pt1 = pts[0], pt2 = pts[1], pt3 = pts[2], pt4 = pts[3];
                    var seg1 = new LineSegment2d(pt1, pt2);
                    var seg2 = new LineSegment2d(pt2, pt3);
                    var seg3 = new LineSegment2d(pt3, pt4);
                    var seg4 = new LineSegment2d(pt4, pt1);
                    if (!seg1.Length.vClose(seg3.Length, 0.001) || !seg2.Length.vClose(seg4.Length, 0.001)) return null;
                    if (!seg1.IsParallelTo(seg3, tolerance) || !seg2.IsParallelTo(seg4, tolerance)) return null;
                    if (!seg1.IsPerpendicularTo(seg2, tolerance) || !seg3.IsPerpendicularTo(seg4, tolerance)) return null;
                    panelDef = new PanelDef();
                    panelDef.mBlockName = "*RECTANGLE*";
                    double length = seg1.Length, height = seg2.Length;
                    if (length >= height)
                    {
                        panelDef.mBaseAngle = installationDesign.Equals(AppConstants.Roof)
                            ? seg1.StartPoint.GetVectorTo(seg1.EndPoint).Angle
                            : seg1.StartPoint.GetVectorTo(seg1.EndPoint).Angle + Math.PI / 2;
                    }
                    else
                    {
                        panelDef.mBaseAngle = installationDesign.Equals(AppConstants.Roof)
                            ? seg2.StartPoint.GetVectorTo(seg2.EndPoint).Angle
                            : seg2.StartPoint.GetVectorTo(seg2.EndPoint).Angle + Math.PI / 2;
                    }
                    // No Transaction or entity is involved, so no layer can be read and "0" is
                    // used.
                    panelDef.mLayerName = "0";
                    panelDef.mWidth = seg1.Length;
                    panelDef.mHeight = seg2.Length;
                    panelDef.mCentre = pt1.MidpointTo(pt3);
                }
                catch (Exception ex)
                {
                    Telemetry.TrackException(ex, "AcadCommandBase.PanelRectangleDefinition");
                }
            }
            return panelDef;
        }

        /// <summary>
        /// Buckets rectangles by their mSize string and returns the bucket with the most members.
        /// </summary>
        protected List<Rectangle> FilterForBiggestGroup(List<Rectangle> inputRectangles)
        {
            List<Rectangle> rectangles = new List<Rectangle>();

            Dictionary<String, List<Rectangle>> sizeBuckets = new Dictionary<string, List<Rectangle>>();
            // The empty DUMMY bucket seeds the search, so empty input returns an empty list
            // instead of First throwing.
            sizeBuckets.Add("DUMMY", new List<Rectangle>());

            foreach (var rect in inputRectangles)
            {
                if (!sizeBuckets.ContainsKey(rect.mSize))
                {
                    // Keys are compared case-sensitively and exactly, so sizes formatted even
                    // slightly differently fall into separate buckets.
                    sizeBuckets.Add(rect.mSize, new List<Rectangle> {rect});
                }
                else
                {
                    sizeBuckets[rect.mSize].Add(rect);
                }
            }

            // Dictionary enumeration here follows insertion order, so the search starts from
            // DUMMY.
            KeyValuePair<string, List<Rectangle>> biggestBucket = sizeBuckets.First();

            foreach (var bucket in sizeBuckets)
            {
                // The strict comparison means a tie keeps the bucket first inserted, which is the
                // size first met during extraction.
                if (bucket.Value.Count > biggestBucket.Value.Count)
                {
                    biggestBucket = bucket;
                }
            }

            // The returned list is the bucket itself, holding the same Rectangle objects as the
            // input.
            return biggestBucket.Value;
        }

        /// <summary>
        /// Collects every rectangular polyline or 3D polyline inside the block, recursing through
        /// nested block references, and returns them in the coordinate space containing blockRef.
        /// </summary>
        protected List<Rectangle> ExtractRectanglesFromBlock(Transaction tr, BlockReference blockRef, String handle, String size = null)
        {
            BlockTableRecord blockDef = tr.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
            List<Rectangle> rectangles = new List<Rectangle>();

            // Iterating the definition walks each entity in the block table record; entities that
            // are neither blocks nor polylines are skipped.
            foreach (ObjectId entityId in blockDef)
            {
                // Each entity is opened up to three times with as-casts; only the one matching its
                // type is non-null.
                BlockReference nestedBlock = tr.GetObject(entityId, OpenMode.ForRead) as BlockReference;
                Polyline poly = tr.GetObject(entityId, OpenMode.ForRead) as Polyline;
                Polyline3d poly3d = tr.GetObject(entityId, OpenMode.ForRead) as Polyline3d;

                if (nestedBlock != null)
                {
                    // Composite handles record the path through nesting; for example root 1A2,
                    // nested block 3F and polyline 40 become "1A2:3F:40".
                    String childHandle = $"{handle}:{nestedBlock.Handle.ToString()}";
                    List<Rectangle> nestedRects = ExtractRectanglesFromBlock(tr, nestedBlock, childHandle, null);
                    foreach (var rect in nestedRects)
                    {
                        // A nested rectangle has already had its inner block's transform applied
                        // in the recursive call; applying this level's BlockTransform here lifts
                        // it one more level, so each level's transform is applied once.
                        rect.TransformBy(blockRef.BlockTransform);
                        // SetSize runs after every transform so the size value used for grouping
                        // reflects the transformed, scaled geometry.
                        rect.SetSize();
                        rectangles.Add(rect);
                    }
                }
                else if (poly != null)
                {
                    String childHandle = $"{handle}:{poly.Handle.ToString()}";
                    Rectangle rect = CreateRectangle(poly, childHandle);
                    if (rect != null)
                    {
                        rect.TransformBy(blockRef.BlockTransform);
                        rect.SetSize();
                        rectangles.Add(rect);
                    }
                }
                else if (poly3d != null)
                {
                    String childHandle = $"{handle}:{poly3d.Handle.ToString()}";
                    Rectangle rect = CreateRectangleFromPolyline3d(tr, poly3d, childHandle);
                    if (rect != null)
                    {
                        rect.TransformBy(blockRef.BlockTransform);
                        rect.SetSize();
                        rectangles.Add(rect);
                    }
                }
            }

            return rectangles;
        }

        // A composite panel handle ("rootHandle:memberHandle") names a single
        // rectangle inside a block, not the block itself, so GetObjectIdFromHandle
        // has nothing to resolve for it directly. This re-runs the same extraction
        // path ExtractRectanglesFromBlock uses - the one that produced the handle
        // in the first place - caching each resolved root block in 'roots' (keyed
        // by trimmed root handle) so the same block is never extracted twice.
        // Returns null for a non-composite handle, a null/invalid/erased root, or a
        // member handle that did not appear in the extraction.
        protected Rectangle ResolveCompositePanelRectangle(Transaction tr, string handle, Dictionary<string, Dictionary<string, Rectangle>> roots)
        {
            // Non-composite handles return null at once, before any database access.
            if (!HandleResolver.IsCompositeHandle(handle)) return null;
            ObjectId rootId = HandleResolver.GetObjectIdFromHandle(mDb, handle);
            if (rootId.IsNull || !rootId.IsValid || rootId.IsErased) return null;

            string rootHandle = HandleResolver.GetRootHandle(handle).Trim();
            Dictionary<string, Rectangle> rootContents;
            // The cache entry is added before extraction, so a root that fails is stored empty and
            // never retried during this pass.
            if (!roots.TryGetValue(rootHandle, out rootContents))
            {
                // Member lookup ignores case, matching handles written in either case.
                rootContents = new Dictionary<string, Rectangle>(StringComparer.OrdinalIgnoreCase);
                roots.Add(rootHandle, rootContents);
                try
                {
                    BlockReference blockRef = tr.GetObject(rootId, OpenMode.ForRead) as BlockReference;
                    if (blockRef != null)
                    {
                        foreach (Rectangle r in ExtractRectanglesFromBlock(tr, blockRef, blockRef.Handle.ToString(), null))
                        {
                            // Rectangles with no handle cannot be looked up and are skipped; a
                            // repeated handle keeps the last one seen.
                            if (r.mHandle != null) rootContents[r.mHandle] = r;
                        }
                    }
                }
                catch
                {
                    // A block that cannot be opened/explored yields nothing for
                    // this root, rather than aborting the whole dictionary build.
                    rootContents.Clear();
                }
            }

            Rectangle composite;
            // The full composite handle is the key, since extraction seeded its handles with the
            // root block's handle just as the stored composite was built.
            return rootContents.TryGetValue(handle.Trim(), out composite) ? composite : null;
        }

        /// <summary>
        /// Seeds the composite-handle prefix with the block's own handle, as
        /// ExtractRectanglesFromBlock's callers do.
        /// </summary>
        protected List<Rectangle> ExtractPolylineRectanglesFromBlock(Transaction tr, BlockReference blockRef)
        {
            return ExtractPolylineRectanglesFromBlock(tr, blockRef, blockRef.Handle.ToString());
        }

        /// <summary>
        /// Same walk and handle scheme as ExtractRectanglesFromBlock, but SetSize is not called and
        /// a missing block definition yields an empty list.
        /// </summary>
        private List<Rectangle> ExtractPolylineRectanglesFromBlock(Transaction tr, BlockReference blockRef, string parentHandle)
        {
            BlockTableRecord blockDef = tr.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
            List<Rectangle> rectangles = new List<Rectangle>();

            // An id that does not open as a block table record gives no rectangles instead of
            // throwing in the loop.
            if (blockDef == null)
                return rectangles;

            foreach (ObjectId entityId in blockDef)
            {
                BlockReference nestedBlock = tr.GetObject(entityId, OpenMode.ForRead) as BlockReference;
                Polyline poly = tr.GetObject(entityId, OpenMode.ForRead) as Polyline;
                Polyline3d poly3d = tr.GetObject(entityId, OpenMode.ForRead) as Polyline3d;

                if (nestedBlock != null)
                {
                    String childHandle = $"{parentHandle}:{nestedBlock.Handle.ToString()}";
                    List<Rectangle> nestedRects = ExtractPolylineRectanglesFromBlock(tr, nestedBlock, childHandle);
                    foreach (var rect in nestedRects)
                    {
                        // Each level applies only its own BlockTransform, so rectangles end up in
                        // the space that contains the outermost reference.
                        rect.TransformBy(blockRef.BlockTransform);
                        rectangles.Add(rect);
                    }
                }
                else if (poly != null)
                {
                    String childHandle = $"{parentHandle}:{poly.Handle.ToString()}";
                    Rectangle rect = CreateRectangle(poly, childHandle);
                    if (rect != null)
                    {
                        rect.TransformBy(blockRef.BlockTransform);
                        rectangles.Add(rect);
                    }
                }
                else if (poly3d != null)
                {
                    String childHandle = $"{parentHandle}:{poly3d.Handle.ToString()}";
                    Rectangle rect = CreateRectangleFromPolyline3d(tr, poly3d, childHandle);
                    if (rect != null)
                    {
                        rect.TransformBy(blockRef.BlockTransform);
                        rectangles.Add(rect);
                    }
                }
            }

            return rectangles;
        }

        /// <summary>
        /// Returns the rectangle with the largest mArea found anywhere in the block, or null if
        /// there is none.
        /// </summary>
        protected Rectangle ExtractLargestPolylineFromBlock(Transaction tr, BlockReference blockRef)
        {
            List<Rectangle> rectangles = ExtractPolylineRectanglesFromBlock(tr, blockRef);

            // Sorts descending by comparing rect2 to rect1; among equal areas the order is not
            // guaranteed because List.Sort is unstable.
            rectangles.Sort(delegate (Rectangle rect1, Rectangle rect2)
            {
                return rect2.mArea.CompareTo(rect1.mArea);
            });

            // IsRectangular relies on this returning null for a block with no rectangle.
            if (rectangles.Count >= 1) return rectangles.First();
            return null;
        }

        /// <summary>
        /// Builds a definition for a block that is itself a single panel, taking its size from the
        /// largest inner rectangle or, failing that, from the block's bounding box.
        /// </summary>
        protected PanelDef PanelBlockDefinition(Transaction tr, BlockReference br, string installationDesign)
        {
            PanelDef panelDef = null;
            if (br != null)
            {
                try
                {
                    BlockTableRecord btr = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                    // The rectangle comes back in drawing space, after all nested and outer block
                    // transforms.
                    Rectangle plDimensions = ExtractLargestPolylineFromBlock(tr, br);
                    panelDef = new PanelDef();
                    panelDef.mBlockName = btr.Name;
                    LayerTableRecord ltr = tr.GetObject(br.LayerId, OpenMode.ForRead) as LayerTableRecord;
                    panelDef.mLayerName = ltr.Name;

                    if (plDimensions != null)
                    {
                        // The rectangle's position/rotation is in the drawing space
                        // (after the block's transform is applied). Panel definitions
                        // (centre, angle) are in the block's own coordinate space, so
                        // back-transform by the block transform.
                        Point3d centre3 = new Point3d(plDimensions.mLocation.X, plDimensions.mLocation.Y, 0);
                        // The inverse block transform takes the centre back into the block's
                        // definition space, so the PanelDef stays valid wherever the block is
                        // inserted.
                        Point3d centreBlock = centre3.TransformBy(br.BlockTransform.Inverse());
                        panelDef.mCentre = centreBlock.as2d();

                        // String equality against AppConstants.Roof selects the orientation rule;
                        // any other design uses the rotated one.
                        if (installationDesign == AppConstants.Roof)
                        {
                            panelDef.mWidth = plDimensions.mLength;
                            panelDef.mHeight = plDimensions.mWidth;
                            // Subtracting the insertion rotation makes the angle relative to the
                            // block; for example a rectangle at 1.0 rad in a block rotated 0.5 rad
                            // gives 0.5 for Roof and 0.5 + π/2 otherwise.
                            panelDef.mBaseAngle = plDimensions.mRotation - br.Rotation;
                        }
                        else
                        {
                            panelDef.mWidth = plDimensions.mWidth;
                            panelDef.mHeight = plDimensions.mLength;
                            panelDef.mBaseAngle = plDimensions.mRotation - br.Rotation + (Math.PI / 2);
                        }
                    }
                    else
                    {
                        // The clone is never added to the database; it exists only to measure
                        // extents with rotation and position reset while scale factors are kept.
                        BlockReference copyBlockRef = br.Clone() as BlockReference;
                        copyBlockRef.Rotation = 0;
                        copyBlockRef.Position = new Point3d(0, 0, 0);
                        // With the clone at the origin and unrotated, the extents give the block's
                        // width and height along its own axes.
                        Extents3d extents = copyBlockRef.GeometricExtents;
                        var x = (extents.MaxPoint.X - extents.MinPoint.X);
                        var y = (extents.MaxPoint.Y - extents.MinPoint.Y);
                        // The centre is the bounding-box midpoint in that origin-based frame.
                        panelDef.mCentre = extents.MinPoint.as2d().MidpointTo(extents.MaxPoint.as2d());

                        if (installationDesign == AppConstants.Roof)
                        {
                            panelDef.mWidth = Math.Max(x, y);
                            panelDef.mHeight = Math.Min(x, y);
                            // For x = 2 and y = 1, Roof gives width 2, height 1, angle 0; other
                            // designs give width 1, height 2, angle π/2.
                            panelDef.mBaseAngle = x >= y ? 0 : Math.PI / 2;
                        }
                        else
                        {
                            panelDef.mWidth = Math.Min(x, y);
                            panelDef.mHeight = Math.Max(x, y);
                            panelDef.mBaseAngle = x >= y ? Math.PI / 2 : 0;
                        }
                    }
                }
                catch (System.Exception e)
                {
                    Telemetry.TrackException(e, "AcadCommandBaseCore.PanelBlockDefinition");
                }
            }
            return panelDef;
        }

        /// <summary>
        /// Thin wrapper so both extraction walks build rectangles through one entry point.
        /// </summary>
        public static Rectangle CreateRectangle(Polyline polyline, string handle)
        {
            return Rectangle.TryCreateFromPolyline(polyline, handle);
        }

        /// <summary>
        /// Flattens the 3D polyline to a temporary 2D one, reads a rectangle from it, then disposes
        /// the temporary.
        /// </summary>
        public static Rectangle CreateRectangleFromPolyline3d(Transaction tr, Polyline3d polyline3d, string handle)
        {
            if (polyline3d == null) return null;

            // Z coordinates are dropped, so a rectangle tilted out of the XY plane is judged by
            // its plan projection.
            Polyline convertedPoly = ConvertPolyline3dTo2d(tr, polyline3d);
            if (convertedPoly == null) return null;

            Rectangle rect = CreateRectangle(convertedPoly, handle);
            // The Rectangle is built before disposal, so it must not depend on the polyline
            // remaining alive.
            convertedPoly.Dispose();

            return rect;
        }

        /// <summary>
        /// Returns a new polyline that is not in the database; the caller owns it and should
        /// dispose it.
        /// </summary>
        public static Polyline ConvertPolyline3dTo2d(Transaction tr, Polyline3d polyline3d)
        {
            if (polyline3d == null) return null;

            Polyline result = new Polyline();
            // SetDatabaseDefaults gives the new entity the working database's current layer,
            // colour and similar properties.
            result.SetDatabaseDefaults();

            int vertexIndex = 0;
            // Enumerating the Polyline3d yields its vertex ids, which must be opened through the
            // same transaction.
            foreach (ObjectId vertexId in polyline3d)
            {
                PolylineVertex3d vertex = tr.GetObject(vertexId, OpenMode.ForRead) as PolylineVertex3d;
                if (vertex != null)
                {
                    Point3d pt3d = vertex.Position;
                    // Each vertex keeps only X and Y and is added with zero bulge and zero widths,
                    // so every segment is straight.
                    Point2d pt2d = new Point2d(pt3d.X, pt3d.Y);
                    result.AddVertexAt(vertexIndex, pt2d, 0, 0, 0);
                    vertexIndex++;
                }
            }

            // Copying Closed keeps the closing edge, which the rectangle test needs to see four
            // sides.
            result.Closed = polyline3d.Closed;

            return result;
        }
    }
}
