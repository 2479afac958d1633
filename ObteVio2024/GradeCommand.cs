/*
 * Adds AutoCAD commands that grade building pads to one flat elevation. Each pad boundary comes
 * from a selected polyline or from two picked corners. The pad is redrawn as a closed polyline
 * with an elevation label, and, when terrain data is present, its cut and fill volumes are
 * measured. Both grading commands run in the same order: ask for metres per drawing unit, read the
 * optional terrain interpolator, pick the elevation mode, compute elevation and volumes through
 * GradingCalculator, write entities in one transaction, report, save to DrawingProperties and send
 * telemetry. Elevations are carried in metres and divided by metersPerUnit only for prompts,
 * labels and messages.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ObteVio
{
    /// <summary>
    /// Has no instance fields, so each command call reads the active document afresh and keeps
    /// nothing between runs except what it saves through DrawingProperties.
    /// </summary>
    public class GradeCommand
    {
        private const string CutLayer = "LEAF-GRADE-CUT";
        private const string FillLayer = "LEAF-GRADE-FILL";

        // ----------------------------------------------------------------
        // LEAFGRADE — grade a single pad polyline
        // Prompt 1: select existing pad boundary polyline, or draw two corners
        // Prompt 2: choose auto (balance) or manual elevation

        /// <summary>
        /// Formats a signed net cut/fill volume for the command-window summary and telemetry.
        /// Invariant culture keeps the decimal separator stable, and the explicit sign makes
        /// the direction of the net volume readable at a glance.
        /// </summary>
        public static string FormatSignedVolume(double volume)
            => volume.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture);

        /// <summary>
        /// Grades one pad. Any cancel at a prompt returns before anything is drawn or saved, and no
        /// outcome event is tracked; the using declaration still disposes the telemetry scope.
        /// Other exceptions are caught at the end, reported in the command line and tracked as
        /// Failed.
        /// </summary>
        [CommandMethod("LEAFGRADE")]
        public void LeafGradeCommand()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;
            using var __telemetryScope = Test1.Telemetry.Telemetry.BeginCommandScope("LEAFGRADE");

            try
            {
                // The conversion factor gates the whole command: if this prompt does not succeed,
                // the command ends before any selection.
                if (!TerrainUnitsPrompt.TryPromptMetersPerDrawingUnit(ed, out double metersPerUnit, false))
                    return;
                // The label depends only on the factor: 0.3048 gives "ft" and 1.0 gives "m"; any
                // factor below 0.5 is labelled feet.
                string unitLabel = metersPerUnit < 0.5 ? "ft" : "m";

                // ---- Pad boundary ----
                var selOpts = new PromptEntityOptions("\nSelect pad boundary LWPolyline (Enter = draw two corners): ");
                selOpts.SetRejectMessage("\nPlease select an LWPolyline.");
                // exactMatch false accepts Polyline and classes derived from it. AllowNone lets
                // Enter through as PromptStatus.None, which leads to the two-corner branch below.
                selOpts.AddAllowedClass(typeof(Polyline), exactMatch: false);
                selOpts.AllowNone = true;
                var selRes = ed.GetEntity(selOpts);
                // Only Cancel ends the command here; None and any other non-OK status fall through
                // to the corner prompts.
                if (selRes.Status == PromptStatus.Cancel)
                    return;

                List<(double X, double Y)> pts;

                if (selRes.Status == PromptStatus.OK)
                {
                    // Read from selected polyline
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        // The as-cast checks the type again after the prompt filter. The
                        // transaction is only read from, and committing it simply ends it.
                        var poly = tr.GetObject(selRes.ObjectId, OpenMode.ForRead) as Polyline;
                        if (poly == null) { ed.WriteMessage("\nSelected entity is not an LWPolyline."); return; }
                        pts = PolylineToPoints(poly);
                        tr.Commit();
                    }
                }
                else
                {
                    // Prompt for two corners of bounding box
                    var pt1 = ed.GetPoint(new PromptPointOptions("\nFirst corner of pad: "));
                    if (pt1.Status != PromptStatus.OK) return;
                    // GetCorner rubber-bands a rectangle from the first point, so the user sees
                    // the pad outline while picking.
                    var pt2 = ed.GetCorner(new PromptCornerOptions("\nOpposite corner of pad: ", pt1.Value));
                    if (pt2.Status != PromptStatus.OK) return;

                    // Min and Max normalise the two picks so they can be made in any order: picks
                    // (10,2) then (4,8) give x1=4, y1=2, x2=10, y2=8.
                    double x1 = Math.Min(pt1.Value.X, pt2.Value.X);
                    double y1 = Math.Min(pt1.Value.Y, pt2.Value.Y);
                    double x2 = Math.Max(pt1.Value.X, pt2.Value.X);
                    double y2 = Math.Max(pt1.Value.Y, pt2.Value.Y);

                    // Rectangle with dimensions x2-x1 (Width) × y2-y1 (Height), starting at lower-left (x1,y1), counterclockwise
                    pts = new List<(double, double)>
                    {
                        (x1, y1), (x2, y1), (x2, y2), (x1, y2)
                    };
                }

                // Only the vertex count is checked, so this guards selected polylines; the corner
                // branch always supplies four points.
                if (pts.Count < 3)
                {
                    ed.WriteMessage("\nPad boundary has fewer than 3 vertices - aborting.");
                    return;
                }

                // ---- Grading mode ----
                // Terrain grid — optional; without it only the pad is drawn
                var interpolator = TrackerCommand.TryReadTerrainInterpolator(db, metersPerUnit);
                bool hasTerrain = interpolator != null;
                if (!hasTerrain)
                    ed.WriteMessage("\nNote: no LEAFTOPO terrain data found - run LEAFTOPO first to enable cut/fill volume calculation.");

                double padElevationM;
                // Only the Clearance keyword changes this value; Auto, Manual and the no-terrain
                // path all save Slope.
                GradingMode gradeMode = GradingMode.Slope;
                if (hasTerrain)
                {
                    var modeOpts = new PromptKeywordOptions($"\nTarget elevation [{unitLabel}] [Auto/Manual/Clearance] <Auto>: ");
                    modeOpts.Keywords.Add("Auto");
                    modeOpts.Keywords.Add("Manual");
                    modeOpts.Keywords.Add("Clearance");
                    modeOpts.AllowNone = true;
                    var modeRes = ed.GetKeywords(modeOpts);
                    if (modeRes.Status == PromptStatus.Cancel)
                        return;

                    // Pressing Enter returns PromptStatus.None, which counts as Auto, matching the
                    // <Auto> default shown in the prompt.
                    bool autoMode = modeRes.Status == PromptStatus.None
                                 || modeRes.StringResult.Equals("Auto", StringComparison.OrdinalIgnoreCase);
                    bool clearanceMode = modeRes.Status == PromptStatus.OK
                                      && modeRes.StringResult.Equals("Clearance", StringComparison.OrdinalIgnoreCase);
                    if (clearanceMode)
                        gradeMode = GradingMode.Clearance;

                    if (autoMode)
                    {
                        ed.WriteMessage("\nComputing balanced elevation (cut = fill)…");
                        // The sampling step is the interpolator's X extent divided by 50, never
                        // below 1.0. An extent of 0 to 400 gives 8; an extent of 30 gives 0.6,
                        // which is raised to 1.0. The volume pass below uses the same formula, so
                        // both calls get the same step.
                        double step = Math.Max((interpolator!.DrawingXMax - interpolator.DrawingXMin) / 50.0, 1.0);
                        padElevationM = GradingCalculator.FindBalancedElevation(interpolator, pts, metersPerUnit, step);
                        ed.WriteMessage($"\nAuto balanced elevation = {padElevationM / metersPerUnit:F2} {unitLabel} ({padElevationM:F3} m)");
                    }
                    else if (clearanceMode)
                    {
                        // Minimum clearance (freeboard) above the pad's highest terrain point.
                        // Default is 0.6 m.
                        double defaultMinClearUnit = 0.6 / metersPerUnit;
                        var clrOpts = new PromptDoubleOptions(
                            $"\nMinimum clearance above terrain ({unitLabel}) <{defaultMinClearUnit:F2}>: ")
                        {
                            DefaultValue = defaultMinClearUnit,
                            AllowNone = true,
                            AllowNegative = false,
                            AllowZero = true
                        };
                        var clrRes = ed.GetDouble(clrOpts);
                        if (clrRes.Status == PromptStatus.Cancel)
                            return;
                        // Enter takes the default, and multiplying by metersPerUnit turns it back
                        // into metres, so 1.9685 ft at 0.3048 returns to 0.6 m.
                        double minClearM = (clrRes.Status == PromptStatus.None
                                            ? clrOpts.DefaultValue
                                            : clrRes.Value) * metersPerUnit;

                        double step = Math.Max((interpolator!.DrawingXMax - interpolator.DrawingXMin) / 50.0, 1.0);
                        // FindClearanceElevation reports failure by throwing
                        // InvalidOperationException. Its message is shown, and the command stops
                        // before drawing or saving.
                        try
                        {
                            padElevationM = GradingCalculator.FindClearanceElevation(interpolator, pts, minClearM, metersPerUnit, step);
                            ed.WriteMessage($"\nClearance elevation = {padElevationM / metersPerUnit:F2} {unitLabel} ({padElevationM:F3} m)" +
                                            $"  [clearance = {minClearM:F3} m above max terrain]");
                        }
                        catch (InvalidOperationException ex)
                        {
                            ed.WriteMessage("\n" + ex.Message);
                            return;
                        }
                    }
                    else
                    {
                        // Manual elevation entry — default to terrain minimum elevation
                        double termElevMin = hasTerrain ? interpolator!.GetElevationRange().Min / metersPerUnit : 0.0;
                        var manOpts = new PromptDoubleOptions($"\nTarget elevation ({unitLabel}) <{termElevMin:F2}>: ")
                        {
                            DefaultValue = termElevMin,
                            AllowNone = true,
                            AllowNegative = true
                        };
                        var manRes = ed.GetDouble(manOpts);
                        if (manRes.Status == PromptStatus.Cancel)
                            return;
                        padElevationM = (manRes.Status == PromptStatus.None ? manOpts.DefaultValue : manRes.Value) * metersPerUnit;
                    }
                }
                else
                {
                    // No terrain data — default to 0 and require user to enter the target elevation
                    var manOpts = new PromptDoubleOptions($"\nPad finished-floor elevation ({unitLabel}) <0.0>: ")
                    {
                        DefaultValue = 0.0,
                        AllowNone = true,
                        AllowNegative = true
                    };
                    var manRes = ed.GetDouble(manOpts);
                    if (manRes.Status == PromptStatus.Cancel)
                        return;
                    // Enter keeps the shown default of 0.0, so the pad can be drawn at zero
                    // elevation with no other input.
                    padElevationM = (manRes.Status == PromptStatus.None ? manOpts.DefaultValue : manRes.Value) * metersPerUnit;
                }

                // ---- Compute volumes (only possible with terrain data) ----
                CutFillResult? cfr = null;
                // Volumes are computed before the drawing transaction opens, so an exception from
                // GradingCalculator leaves the drawing untouched.
                if (hasTerrain)
                {
                    double step = Math.Max((interpolator!.DrawingXMax - interpolator.DrawingXMin) / 50.0, 1.0);
                    cfr = GradingCalculator.ComputeFlat(interpolator, padElevationM, pts, metersPerUnit, step);
                }

                // ---- Draw pad polyline ----
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // New entities go into the current space, which is opened for write so they
                    // can be appended.
                    var btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    // The layer is created inside this transaction, so it exists only if the
                    // transaction commits. An existing LEAF-GRADE layer keeps its colour.
                    EnsureLayer(tr, db, "LEAF-GRADE", colorIndex: 3); // green

                    // The pad is rebuilt from the collected points with zero bulge and width. Arc
                    // segments of a selected polyline therefore become straight chords, and the
                    // result is always closed, even if the source was open.
                    var poly = new Polyline();
                    for (int i = 0; i < pts.Count; i++)
                        poly.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
                    poly.Closed = true;
                    poly.Layer = "LEAF-GRADE";
                    btr.AppendEntity(poly);
                    tr.AddNewlyCreatedDBObject(poly, true);

                    // Pad elevation label at centroid
                    var (cx, cy) = Centroid(pts);
                    // Text height is 5% of the mean bounding-box side, with a floor of 0.5 m in
                    // drawing units. A 40 by 20 pad gives (40+20)/2*0.05 = 1.5. A 4 by 2 pad gives
                    // 0.15, which is raised to 0.5 when metersPerUnit is 1.
                    double textHt = Math.Max((GetBboxHeight(pts) + GetBboxWidth(pts)) / 2.0 * 0.05, 0.5 / metersPerUnit);
                    var mtext = new MText();
                    mtext.SetDatabaseDefaults();
                    mtext.Layer = "LEAF-GRADE";
                    mtext.TextHeight = textHt;
                    mtext.Location = new Point3d(cx, cy, 0);
                    // \P is the MText paragraph break, so the elevation goes on a second line
                    // under the title.
                    mtext.Contents = $"GRADE PAD\\P{padElevationM / metersPerUnit:F2} {unitLabel}";
                    btr.AppendEntity(mtext);
                    tr.AddNewlyCreatedDBObject(mtext, true);

                    tr.Commit();
                }

                ed.WriteMessage("\nLEAFGRADE - Pad grading summary:");
                ed.WriteMessage($"\n  Pad elevation : {padElevationM / metersPerUnit:F2} {unitLabel} ({padElevationM:F3} m)");

                if (cfr != null)
                {
                    ed.WriteMessage($"\n  Cut volume    : {cfr.CutVolumeM3:F1} m³");
                    ed.WriteMessage($"\n  Fill volume   : {cfr.FillVolumeM3:F1} m³");
                    // A positive net means cut exceeds fill. Anything within ±1.0 m³ is reported
                    // as balanced: a net of +0.7 reads "balanced", while +1.2 reads "excess cut".
                    ed.WriteMessage($"\n  Net volume    : {FormatSignedVolume(cfr.NetVolumeM3)} m³" +
                        (cfr.NetVolumeM3 > 1.0 ? " (excess cut - surplus material to haul)"
                       : cfr.NetVolumeM3 < -1.0 ? " (excess fill - import material required)"
                       : " (balanced)"));
                    ed.WriteMessage($"\n  Samples       : {cfr.SampleCount} grid cells");
                }
                else
                {
                    ed.WriteMessage("\n  (Run LEAFTOPO first to compute cut/fill volumes.)");
                }

                // The nested initializer sets properties on the existing Default object rather
                // than replacing it; Save then stores the elevation in metres together with the
                // mode.
                var gradeProps = new DrawingProperties { Default = { GradingElevationM = padElevationM, GradingMode = gradeMode } };
                gradeProps.Save();

                // Volumes are cast to int, which truncates toward zero, so 123.9 m³ is sent as
                // "123". Without terrain both counts are "0".
                Test1.Telemetry.Telemetry.TrackEvent("LEAFGRADE",
                    new Dictionary<string, string>
                    {
                        { "command_status", "Succeeded" },
                        { "count_cut_m3", cfr != null ? ((int)cfr.CutVolumeM3).ToString() : "0" },
                        { "count_fill_m3", cfr != null ? ((int)cfr.FillVolumeM3).ToString() : "0" }
                    });
            }
            catch (System.Exception ex)
            {
                // Any exception after the prompts lands here, including one thrown inside the
                // drawing transaction. That transaction is then disposed without Commit, so none
                // of its entities or layers are kept.
                ed.WriteMessage("\nLEAFGRADE error: " + ex.Message);
                Test1.Telemetry.Telemetry.TrackEvent("LEAFGRADE", new Dictionary<string, string> { { "command_status", "Failed" } });
            }
        }

        // ----------------------------------------------------------------
        // LEAFGRADEMULTI — grade multiple pad polylines in one pass
        // Select multiple LWPolylines; each gets its own auto or manual elevation

        [CommandMethod("LEAFGRADEMULTI")]
        public void LeafGradeMultiCommand()
        {
            // Grades many pads with one mode chosen up front. Auto and Clearance elevations are
            // still computed per pad, while Manual uses one shared value. All pads are written in
            // a single transaction, and a pad that cannot be read or graded is skipped instead of
            // ending the command.
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;
            using var __telemetryScope = Test1.Telemetry.Telemetry.BeginCommandScope("LEAFGRADEMULTI");

            try
            {
                if (!TerrainUnitsPrompt.TryPromptMetersPerDrawingUnit(ed, out double metersPerUnit, false))
                    return;
                string unitLabel = metersPerUnit < 0.5 ? "ft" : "m";

                var interpolator = TrackerCommand.TryReadTerrainInterpolator(db, metersPerUnit);
                bool hasTerrain = interpolator != null;
                if (!hasTerrain)
                    ed.WriteMessage("\nNote: no LEAFTOPO terrain data - run LEAFTOPO first to enable cut/fill volumes. Pads will be drawn without volume data.");

                // The step matters only when terrain exists, because every calculator call below
                // requires hasTerrain.
                double stepM = hasTerrain ? Math.Max((interpolator!.DrawingXMax - interpolator.DrawingXMin) / 50.0, 1.0) : 1.0;

                // Ask elevation mode once for all pads
                bool autoMode = true;
                // autoMode starts true, so with terrain only an explicit Manual or Clearance
                // keyword changes the per-pad choice; the no-terrain branch forces manual.
                bool manualMode = false;
                bool clearanceMode = false;
                double sharedManualElev = 0.0;
                double sharedMinClearM = 0.0;
                if (hasTerrain)
                {
                    var modeOpts = new PromptKeywordOptions($"\nElevation mode for all pads [{unitLabel}] [Auto/Manual/Clearance] <Auto>: ");
                    modeOpts.Keywords.Add("Auto");
                    modeOpts.Keywords.Add("Manual");
                    modeOpts.Keywords.Add("Clearance");
                    modeOpts.AllowNone = true;
                    var modeRes = ed.GetKeywords(modeOpts);
                    if (modeRes.Status == PromptStatus.Cancel)
                        return;

                    // Enter (None) or Auto sets autoMode. Manual and Clearance each need an OK
                    // status with the matching keyword, so each of the three answers sets its own
                    // flag.
                    autoMode = modeRes.Status == PromptStatus.None
                               || modeRes.StringResult.Equals("Auto", StringComparison.OrdinalIgnoreCase);
                    manualMode = modeRes.Status == PromptStatus.OK
                                 && modeRes.StringResult.Equals("Manual", StringComparison.OrdinalIgnoreCase);
                    clearanceMode = modeRes.Status == PromptStatus.OK
                                    && modeRes.StringResult.Equals("Clearance", StringComparison.OrdinalIgnoreCase);

                    if (manualMode)
                    {
                        // The default shown is the terrain minimum in drawing units; the reply is
                        // converted back to metres and used for every pad.
                        double termElevMin = interpolator!.GetElevationRange().Min / metersPerUnit;
                        var manOpts = new PromptDoubleOptions($"\nTarget elevation ({unitLabel}) <{termElevMin:F2}>: ")
                        {
                            DefaultValue = termElevMin,
                            AllowNone = true,
                            AllowNegative = true
                        };
                        var manRes = ed.GetDouble(manOpts);
                        if (manRes.Status == PromptStatus.Cancel)
                            return;
                        sharedManualElev = (manRes.Status == PromptStatus.None ? manOpts.DefaultValue : manRes.Value) * metersPerUnit;
                    }
                    else if (clearanceMode)
                    {
                        // Default minimum clearance is 0.6 m.
                        double defaultMinClearUnit = 0.6 / metersPerUnit;
                        var clrOpts = new PromptDoubleOptions(
                            $"\nMinimum clearance above terrain ({unitLabel}) <{defaultMinClearUnit:F2}>: ")
                        {
                            DefaultValue = defaultMinClearUnit,
                            AllowNone = true,
                            AllowNegative = false,
                            AllowZero = true
                        };
                        var clrRes = ed.GetDouble(clrOpts);
                        if (clrRes.Status == PromptStatus.Cancel)
                            return;
                        // One clearance in metres is shared by all pads, but the elevation it
                        // produces is computed separately over each pad's own terrain.
                        sharedMinClearM = (clrRes.Status == PromptStatus.None
                                           ? clrOpts.DefaultValue
                                           : clrRes.Value) * metersPerUnit;
                    }
                }
                else
                {
                    // No terrain data — require a manual target elevation for all pads
                    autoMode = false;
                    manualMode = true;
                    var manOpts = new PromptDoubleOptions($"\nPad finished-floor elevation ({unitLabel}) <0.0>: ")
                    {
                        DefaultValue = 0.0,
                        AllowNone = true,
                        AllowNegative = true
                    };
                    var manRes = ed.GetDouble(manOpts);
                    if (manRes.Status == PromptStatus.Cancel)
                        return;
                    // Enter gives 0.0 directly, which matches the default shown in the prompt.
                    sharedManualElev = (manRes.Status == PromptStatus.None ? 0.0 : manRes.Value) * metersPerUnit;
                }

                // Select polylines
                ed.WriteMessage("\nSelect pad boundary LWPolylines (window/crossing/pick, Enter=done):");
                // DxfCode.Start matches the entity type name, so only LWPOLYLINE entities can be
                // picked. Pressing Enter with nothing picked returns a status that is reported
                // below.
                var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "LWPOLYLINE") });
                var selRes = ed.GetSelection(filter);
                if (selRes.Status == PromptStatus.Cancel) return;
                if (selRes.Status != PromptStatus.OK || selRes.Value.Count == 0)
                {
                    ed.WriteMessage("\nNo polylines selected - LEAFGRADEMULTI cancelled.");
                    return;
                }

                var polyIds = selRes.Value.GetObjectIds();
                ed.WriteMessage($"\n{polyIds.Length} pad boundary polyline(s) selected.");

                double totalCut = 0.0, totalFill = 0.0;
                int count = 0;
                // Starts as the shared manual elevation. If no pad receives an elevation, that
                // value is saved, which is 0.0 in Auto or Clearance mode.
                double savedElevM = sharedManualElev; // carries the last computed/manual elevation out

                // All pads share one transaction: an exception on any pad reaches the outer catch
                // before Commit, so no pad from this run is kept.
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                    EnsureLayer(tr, db, "LEAF-GRADE", colorIndex: 3);

                    for (int pi = 0; pi < polyIds.Length; pi++)
                    {
                        // An entity that is not a Polyline, or one with fewer than three vertices,
                        // is skipped without a message. Its number is still used, so the PAD
                        // labels, which follow selection order, show a gap.
                        var poly = tr.GetObject(polyIds[pi], OpenMode.ForRead) as Polyline;
                        if (poly == null) continue;

                        var pts = PolylineToPoints(poly);
                        if (pts.Count < 3)
                        {
                            continue;
                        }

                        double padElevM;
                        // Manual is checked first, then Clearance, then Auto. The final else runs
                        // only when no flag applies, and it falls back to the shared manual value.
                        if (manualMode)
                            padElevM = sharedManualElev;
                        else if (clearanceMode && hasTerrain)
                        {
                            try
                            {
                                padElevM = GradingCalculator.FindClearanceElevation(interpolator!, pts, sharedMinClearM, metersPerUnit, stepM);
                            }
                            catch (InvalidOperationException ex)
                            {
                                // A failed clearance skips just this pad: it is not drawn, not
                                // counted and does not change savedElevM.
                                ed.WriteMessage($"\n  Pad {pi + 1}: clearance computation failed - {ex.Message}");
                                continue;
                            }
                        }
                        else if (autoMode && hasTerrain)
                            padElevM = GradingCalculator.FindBalancedElevation(interpolator!, pts, metersPerUnit, stepM);
                        else
                            padElevM = sharedManualElev;

                        savedElevM = padElevM; // track last used elevation

                        CutFillResult? cfr = null;
                        if (hasTerrain)
                        {
                            // Cut and fill are summed separately, so one pad's surplus cut offsets
                            // another pad's fill only in the net total.
                            cfr = GradingCalculator.ComputeFlat(interpolator!, padElevM, pts, metersPerUnit, stepM);
                            totalCut += cfr.CutVolumeM3;
                            totalFill += cfr.FillVolumeM3;
                        }

                        // New grade polyline
                        var gradePoly = new Polyline();
                        for (int i = 0; i < pts.Count; i++)
                            gradePoly.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
                        gradePoly.Closed = true;
                        gradePoly.Layer = "LEAF-GRADE";
                        btr.AppendEntity(gradePoly);
                        tr.AddNewlyCreatedDBObject(gradePoly, true);

                        // Elevation label
                        var (cx, cy) = Centroid(pts);
                        // Each label is sized from its own pad's bounding box, using the same 5%
                        // rule and 0.5 m floor as LEAFGRADE.
                        double ht = Math.Max((GetBboxHeight(pts) + GetBboxWidth(pts)) / 2.0 * 0.05, 0.5 / metersPerUnit);
                        var mt = new MText();
                        mt.SetDatabaseDefaults();
                        mt.Layer = "LEAF-GRADE";
                        mt.TextHeight = ht;
                        mt.Location = new Point3d(cx, cy, 0);
                        // The label uses pi + 1, the position in the selection, rather than count,
                        // so the numbers match the per-pad messages even when pads are skipped.
                        mt.Contents = $"PAD {pi + 1}\\P{padElevM / metersPerUnit:F2} {unitLabel}";
                        btr.AppendEntity(mt);
                        tr.AddNewlyCreatedDBObject(mt, true);

                        ed.WriteMessage($"\n  Pad {pi + 1}: elev = {padElevM / metersPerUnit:F2} {unitLabel}" +
                                        (cfr != null ? $"  cut={cfr.CutVolumeM3:F1} m³  fill={cfr.FillVolumeM3:F1} m³" : ""));
                        // count includes only pads that were actually drawn.
                        count++;
                    }

                    tr.Commit();
                }

                ed.WriteMessage($"\n\nLEAFGRADEMULTI complete - {count} pad(s) graded:");
                if (hasTerrain)
                {
                    // Net is cut minus fill, with the same ±1.0 m³ balanced band as LEAFGRADE.
                    // Totals of 50 cut and 48.5 fill give +1.5, which is reported as surplus cut.
                    double netTotal = totalCut - totalFill;
                    ed.WriteMessage($"\n  Total cut     : {totalCut:F1} m³");
                    ed.WriteMessage($"\n  Total fill    : {totalFill:F1} m³");
                    ed.WriteMessage($"\n  Net (cut-fill): {FormatSignedVolume(netTotal)} m³" +
                        (netTotal > 1.0 ? " (surplus cut)" : netTotal < -1.0 ? " (import fill required)" : " (balanced)"));
                }

                // Persist the last pad's grading settings as drawing defaults
                var multiProps = new DrawingProperties
                {
                    Default = { GradingElevationM = savedElevM, GradingMode = clearanceMode ? GradingMode.Clearance : GradingMode.Slope }
                };
                // Saves the last graded pad's elevation. The mode is Clearance only when that
                // keyword was chosen; otherwise it is Slope.
                multiProps.Save();

                // Totals are truncated to int. Without terrain they stay 0.0 and are sent as "0".
                Test1.Telemetry.Telemetry.TrackEvent("LEAFGRADEMULTI",
                    new Dictionary<string, string>
                    {
                        { "command_status", "Succeeded" },
                        { "count_pads", count.ToString() },
                        { "count_cut_m3", ((int)totalCut).ToString() },
                        { "count_fill_m3", ((int)totalFill).ToString() }
                    });
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nLEAFGRADEMULTI error: " + ex.Message);
                Test1.Telemetry.Telemetry.TrackEvent("LEAFGRADEMULTI", new Dictionary<string, string> { { "command_status", "Failed" } });
            }
        }

        // ----------------------------------------------------------------
        // LEAFGRADECLEARANCE — standalone alias kept as a stub that points
        // users to the Clearance keyword of LEAFGRADE instead of failing
        // with "unknown command".

        [CommandMethod("LEAFGRADECLEARANCE")]
        public void LeafGradeClearanceCommand()
        {
            // Does no grading: it only prints a redirect built by UnavailableCommandText and
            // records the run as Succeeded.
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc.Editor;
            using var __telemetryScope = Test1.Telemetry.Telemetry.BeginCommandScope("LEAFGRADECLEARANCE");
            ed.WriteMessage("\n" + UnavailableCommandText.Line("LEAFGRADECLEARANCE",
                "Run LEAFGRADE and choose the Clearance keyword at the elevation prompt; it gives the same result") + "\n");
            Test1.Telemetry.Telemetry.TrackEvent("LEAFGRADECLEARANCE",
                new Dictionary<string, string> { { "command_status", "Succeeded" } });
        }

        // ----------------------------------------------------------------
        // Private helpers

        private static List<(double X, double Y)> PolylineToPoints(Polyline poly)
        {
            // Copies only the 2D vertex positions, in vertex order. Bulges, widths and the closed
            // flag are not carried over. The list is presized to the vertex count.
            var pts = new List<(double, double)>(poly.NumberOfVertices);
            for (int i = 0; i < poly.NumberOfVertices; i++)
            {
                var p = poly.GetPoint2dAt(i);
                pts.Add((p.X, p.Y));
            }
            return pts;
        }

        /// <summary>
        /// Returns the plain average of the vertices, not the area centroid:
        /// (0,0),(10,0),(10,4),(0,4) gives (5,2). An empty list divides by zero and yields NaN, so
        /// callers pass at least three points.
        /// </summary>
        private static (double X, double Y) Centroid(IReadOnlyList<(double X, double Y)> pts)
        {
            double sx = 0, sy = 0;
            foreach (var (x, y) in pts) { sx += x; sy += y; }
            return (sx / pts.Count, sy / pts.Count);
        }

        /// <summary>
        /// Returns max X minus min X. The first point replaces both sentinels, so (4,2),(10,8) give
        /// 6. An empty list would return MinValue minus MaxValue.
        /// </summary>
        private static double GetBboxWidth(IReadOnlyList<(double X, double Y)> pts)
        {
            double mn = double.MaxValue, mx = double.MinValue;
            foreach (var (x, _) in pts) { if (x < mn) mn = x; if (x > mx) mx = x; }
            return mx - mn;
        }

        /// <summary>
        /// Works like GetBboxWidth but on Y: (4,2),(10,8) give 6.
        /// </summary>
        private static double GetBboxHeight(IReadOnlyList<(double X, double Y)> pts)
        {
            double mn = double.MaxValue, mx = double.MinValue;
            foreach (var (_, y) in pts) { if (y < mn) mn = y; if (y > mx) mx = y; }
            return mx - mn;
        }

        /// <summary>
        /// Opens the layer table for read and upgrades to write only when the layer is missing, so
        /// an existing layer and its colour are left as they are. The new record is registered with
        /// the caller's transaction and is kept only if that transaction commits.
        /// </summary>
        private static void EnsureLayer(Transaction tr, Database db, string name, short colorIndex)
        {
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!lt.Has(name))
            {
                lt.UpgradeOpen();
                var rec = new LayerTableRecord
                {
                    Name = name,
                    Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex)
                };
                lt.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
            }
        }
    }
}
