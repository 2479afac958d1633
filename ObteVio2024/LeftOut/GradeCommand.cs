/*
 * Implements AutoCAD commands that grade flat building pads against terrain read from the drawing.
 * LEAFGRADE and LEAFGRADEMULTI follow a similar path: ask for the meters-per-drawing-unit factor,
 * read the terrain interpolator, choose a pad elevation (balanced, manual or clearance-based), get
 * cut and fill from GradingCalculator.ComputeFlat, draw a closed boundary copy and an MText label
 * on the LEAF-GRADE layer, print volumes, store the elevation and mode in drawing properties and
 * record telemetry. Elevations are carried in meters and divided by the unit factor only for
 * prompts, labels and messages. LEAFGRADECLEARANCE only prints a pointer to LEAFGRADE's Clearance
 * keyword, and the static helpers turn polylines into point lists, size and place labels, and
 * create the layer on demand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Test1.Telemetry;

namespace ObteVio
{
    /// <summary>
    /// Holds the command entry points; the command methods keep no instance state, every value
    /// living in locals or in the static helpers below.
    /// </summary>
    public class GradeCommand
    {
        private const string CutLayer  = "LEAF-GRADE-CUT";
        private const string FillLayer = "LEAF-GRADE-FILL";

        // ---------------------------------------------------------------------------
        // Formats a net cut/fill volume for display with an explicit sign.
        // Values that round to zero at one decimal are shown as "0.0".
        // ---------------------------------------------------------------------------
        public static string FormatSignedVolume(double volume)
            => volume.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture);

        // ---------------------------------------------------------------------------
        // LEAFGRADE — interactive pad grading
        // ---------------------------------------------------------------------------
        [CommandMethod("LEAFGRADE")]
        public void LeafGradeCommand()
        {
            // Works on the active document: the database supplies the current space and layer
            // table, and the editor runs every prompt and message.
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db  = doc.Database;
            var ed  = doc.Editor;

            // The command scope wraps the whole try block, so an early return on cancel, a success
            // and a caught failure all leave through the same disposal; only success and failure
            // send a TrackEvent.
            using (Telemetry.BeginCommandScope("LEAFGRADE"))
            {
            try
            {
                // --- Step 0: Terrain units (shared prompt with LEAFTOPO/LEAFTRACKER) ---
                if (!TerrainUnitsPrompt.TryPromptMetersPerDrawingUnit(ed, out double metersPerDrawingUnit, debug: false))
                    return;
                // Any factor below 0.5 is labeled feet: 0.3048 gives "ft", 1.0 gives "m". The
                // label is display text only; values are still converted with the factor itself.
                string unitLabel = metersPerDrawingUnit < 0.5 ? "ft" : "m";

                // --- Step 1: Resolve pad boundary (select or draw) ---
                var popts = new PromptEntityOptions("\nSelect pad boundary LWPolyline (Enter = draw two corners): ");
                popts.SetRejectMessage("\nPlease select an LWPolyline.");
                popts.AddAllowedClass(typeof(Polyline), false);
                // AllowNone lets Enter return PromptStatus.None instead of forcing a pick, which
                // is what leads to the two-corner rectangle below.
                popts.AllowNone = true;
                var pEnt = ed.GetEntity(popts);
                if (pEnt.Status == PromptStatus.Cancel) return;

                List<(double X, double Y)> padBoundary;

                // Only OK reads the picked polyline; every other status that is not Cancel,
                // including None from Enter, falls through to drawing a rectangle.
                if (pEnt.Status == PromptStatus.OK)
                {
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var poly = tr.GetObject(pEnt.ObjectId, OpenMode.ForRead) as Polyline;
                        if (poly == null) { ed.WriteMessage("\nSelected entity is not an LWPolyline."); return; }
                        // Only vertex positions are copied out; the picked polyline is opened for
                        // read and is never changed.
                        padBoundary = PolylineToPoints(poly);
                        tr.Commit();
                    }
                }
                else
                {
                    // GetEntity with AllowNone pressing Enter means "draw corners".
                    // Fall back to drawing a rectangle.
                    var p1 = ed.GetPoint(new PromptPointOptions("\nFirst corner of pad: "));
                    if (p1.Status != PromptStatus.OK) return;
                    var p2 = ed.GetCorner(new PromptCornerOptions("\nOpposite corner of pad: ", p1.Value));
                    if (p2.Status != PromptStatus.OK) return;

                    // Sorting the corners makes the rectangle independent of pick order: picks
                    // (10,5) and (2,8) give (2,5),(10,5),(10,8),(2,8), a counter-clockwise ring.
                    double minX = Math.Min(p1.Value.X, p2.Value.X);
                    double minY = Math.Min(p1.Value.Y, p2.Value.Y);
                    double maxX = Math.Max(p1.Value.X, p2.Value.X);
                    double maxY = Math.Max(p1.Value.Y, p2.Value.Y);
                    padBoundary = new List<(double, double)>
                    {
                        (minX, minY), (maxX, minY), (maxX, maxY), (minX, maxY)
                    };
                }

                // The two-corner rectangle always has four points, so only a picked polyline with
                // fewer than three vertices stops here; later centroid, label and volume steps
                // need a real polygon.
                if (padBoundary.Count < 3)
                {
                    ed.WriteMessage("\nPad boundary has fewer than 3 vertices - aborting.");
                    return;
                }

                // --- Step 2: Read terrain for cut/fill ---
                var interpolator = TrackerCommand.TryReadTerrainInterpolator(db, metersPerDrawingUnit, null);
                bool hasTerrain = interpolator != null;

                if (!hasTerrain)
                    ed.WriteMessage("\nNote: no LEAFTOPO terrain data found - run LEAFTOPO first to enable cut/fill volume calculation.");

                // --- Step 3: Get target elevation ---
                // Default mode: Slope.
                var defaultMode = GradingMode.Slope;

                // targetElevationM is always held in meters; each branch below converts user input
                // by multiplying with metersPerDrawingUnit.
                double targetElevationM;
                if (hasTerrain)
                {
                    var optKey = new PromptKeywordOptions(
                        "\nTarget elevation [" + unitLabel + "] [Auto/Manual/Clearance] <Auto>: ");
                    optKey.Keywords.Add("Auto");
                    optKey.Keywords.Add("Manual");
                    optKey.Keywords.Add("Clearance");
                    optKey.AllowNone = true;
                    var keyRes = ed.GetKeywords(optKey);
                    if (keyRes.Status == PromptStatus.Cancel) return;

                    // Enter (None) or the Auto keyword selects Auto; Clearance counts only when
                    // that keyword was actually typed, and the remaining keyword, Manual, reaches
                    // the last branch.
                    bool useAuto = keyRes.Status == PromptStatus.None
                        || keyRes.StringResult.Equals("Auto", StringComparison.OrdinalIgnoreCase);
                    bool useClearance = keyRes.Status == PromptStatus.OK
                        && keyRes.StringResult.Equals("Clearance", StringComparison.OrdinalIgnoreCase);

                    // Only Clearance changes the mode stored in step 7; Auto and Manual both keep
                    // Slope.
                    if (useClearance)
                        defaultMode = GradingMode.Clearance;

                    if (useAuto)
                    {
                        // Auto-compute the balanced elevation.
                        ed.WriteMessage("\nComputing balanced elevation (cut = fill)…");
                        // The sampling step is one fiftieth of the terrain's X extent in drawing
                        // units, never below 1.0: an extent of 200 gives 4.0, an extent of 30
                        // gives 1.0.
                        double gridStepM = Math.Max((interpolator.DrawingXMax - interpolator.DrawingXMin) / 50.0, 1.0);
                        targetElevationM = GradingCalculator.FindBalancedElevation(interpolator, padBoundary, metersPerDrawingUnit, gridStepM, 30);
                        // Display divides the meter result by the factor; with 0.3048 and 3.048 m
                        // the message reads 10.00 ft (3.048 m).
                        ed.WriteMessage($"\nAuto balanced elevation = {(targetElevationM / metersPerDrawingUnit):F2} {unitLabel}" +
                                        $" ({targetElevationM:F3} m)");
                    }
                    else if (useClearance)
                    {
                        // Auto-compute: highest terrain under pad + clearance.
                        double clearanceDef = 0.6 / metersPerDrawingUnit; // 0.6 m default
                        // The default is 0.6 m expressed in drawing units, so with 0.3048 m per
                        // unit it shows 1.97 ft; negative values are refused but zero is accepted.
                        var optC = new PromptDoubleOptions($"\nMinimum clearance above terrain ({unitLabel}) <{clearanceDef:F2}>: ")
                        {
                            DefaultValue = clearanceDef
                        };
                        optC.AllowNone = true;
                        optC.AllowNegative = false;
                        optC.AllowZero = true;
                        var resC = ed.GetDouble(optC);
                        if (resC.Status == PromptStatus.Cancel) return;
                        // Enter takes the default; the entered value is in drawing units, so 2 ft
                        // with 0.3048 becomes 0.6096 m before the calculator sees it.
                        double clearanceRaw = resC.Status == PromptStatus.None ? optC.DefaultValue : resC.Value;
                        double clearanceM = clearanceRaw * metersPerDrawingUnit;
                        double gridStepCl = Math.Max((interpolator.DrawingXMax - interpolator.DrawingXMin) / 50.0, 1.0);
                        // If FindClearanceElevation throws InvalidOperationException, its message
                        // is shown and the command returns before anything is drawn, saved or
                        // tracked.
                        try
                        {
                            targetElevationM = GradingCalculator.FindClearanceElevation(
                                interpolator, padBoundary, clearanceM, metersPerDrawingUnit, gridStepCl);
                            ed.WriteMessage($"\nClearance elevation = {(targetElevationM / metersPerDrawingUnit):F2} {unitLabel}" +
                                            $" ({targetElevationM:F3} m)" +
                                            $"  [clearance = {clearanceM:F3} m above max terrain]");
                        }
                        catch (InvalidOperationException ex)
                        {
                            ed.WriteMessage($"\n{ex.Message}");
                            return;
                        }
                    }
                    else
                    {
                        // The suggested default is the terrain's minimum elevation converted to
                        // drawing units.
                        double defaultM = hasTerrain ? interpolator.GetElevationRange().minElev / metersPerDrawingUnit : 0.0;
                        var opt2 = new PromptDoubleOptions($"\nTarget elevation ({unitLabel}) <{defaultM:F2}>: ")
                        {
                            DefaultValue = defaultM
                        };
                        opt2.AllowNone = true;
                        opt2.AllowNegative = true;
                        var res2 = ed.GetDouble(opt2);
                        if (res2.Status == PromptStatus.Cancel) return;

                        // Enter keeps the shown default; negative elevations are allowed, and the
                        // value is converted to meters on the next line.
                        double rawElev = res2.Status == PromptStatus.None ? opt2.DefaultValue : res2.Value;
                        targetElevationM = rawElev * metersPerDrawingUnit;
                    }
                }
                else
                {
                    // No terrain: still ask for elevation (no cut/fill without terrain).
                    var opt = new PromptDoubleOptions("\nPad finished-floor elevation (" + unitLabel + ") <0.0>: ")
                    {
                        DefaultValue = 0.0
                    };
                    opt.AllowNone = true;
                    opt.AllowNegative = true;
                    var res = ed.GetDouble(opt);
                    if (res.Status == PromptStatus.Cancel) return;

                    // Without terrain the entered finished-floor value becomes the pad elevation
                    // directly, again converted to meters; no volumes can be computed later.
                    double rawElev = res.Status == PromptStatus.None ? opt.DefaultValue : res.Value;
                    targetElevationM = rawElev * metersPerDrawingUnit;
                }

                // --- Step 4: Compute summary ---
                CutFillResult? summary = null;
                // ComputeFlat supplies the cut, fill, net and sample count printed in step 6;
                // without terrain the summary stays null and step 6 prints a hint instead.
                if (hasTerrain)
                {
                    double gridStepM = Math.Max((interpolator.DrawingXMax - interpolator.DrawingXMin) / 50.0, 1.0);
                    summary = GradingCalculator.ComputeFlat(interpolator, targetElevationM, padBoundary, metersPerDrawingUnit, gridStepM);
                }

                // --- Step 5: Draw pad grading layer ---
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // The current space is opened for write so the new boundary and label can be
                    // appended to it.
                    var btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                    // The layer has to exist before entities are given the LEAF-GRADE name, so
                    // EnsureLayer runs first inside the same transaction.
                    EnsureLayer(tr, db, "LEAF-GRADE", colorIndex: 3); // green

                    // Draw pad boundary polyline on LEAF-GRADE layer.
                    var padPoly = new Polyline();
                    // A new closed copy of the boundary is drawn with zero bulge and zero width at
                    // every vertex.
                    for (int i = 0; i < padBoundary.Count; i++)
                    {
                        padPoly.AddVertexAt(i, new Point2d(padBoundary[i].X, padBoundary[i].Y), 0, 0, 0);
                    }
                    padPoly.Closed = true;
                    padPoly.Layer = "LEAF-GRADE";
                    btr.AppendEntity(padPoly);
                    tr.AddNewlyCreatedDBObject(padPoly, true);

                    // Draw elevation label at centroid.
                    var (cx, cy) = Centroid(padBoundary);
                    // Text height is 5% of the average of bounding-box width and height, floored
                    // at 0.5 m in drawing units: a 40 by 20 box gives 1.5, but with 0.3048 the
                    // floor of about 1.64 wins.
                    double labelH = Math.Max((GetBboxHeight(padBoundary) + GetBboxWidth(padBoundary)) / 2.0 * 0.05, 0.5 / metersPerDrawingUnit);
                    var label = new MText();
                    label.SetDatabaseDefaults();
                    label.Layer = "LEAF-GRADE";
                    label.TextHeight = labelH;
                    // The label sits at the vertex average with Z set to 0, not at the pad
                    // elevation.
                    label.Location = new Point3d(cx, cy, 0);
                    // \P is the MText paragraph break, so the elevation appears on a second line
                    // under the title.
                    label.Contents = $"GRADE PAD\\P{(targetElevationM / metersPerDrawingUnit):F2} {unitLabel}";
                    btr.AppendEntity(label);
                    tr.AddNewlyCreatedDBObject(label, true);

                    // Committing makes the boundary, label and any new layer permanent together;
                    // an exception before this point leaves the transaction uncommitted and none
                    // of them is kept.
                    tr.Commit();
                }

                // --- Step 6: Print summary ---
                ed.WriteMessage($"\nLEAFGRADE - Pad grading summary:");
                ed.WriteMessage($"\n  Pad elevation : {(targetElevationM / metersPerDrawingUnit):F2} {unitLabel}" +
                                $" ({targetElevationM:F3} m)");
                if (summary != null)
                {
                    ed.WriteMessage($"\n  Cut volume    : {summary.CutVolumeM3:F1} m³");
                    ed.WriteMessage($"\n  Fill volume   : {summary.FillVolumeM3:F1} m³");
                    // A net within one cubic meter either way is reported as balanced: +0.8 reads
                    // balanced, +1.2 excess cut, -3.0 import required.
                    ed.WriteMessage($"\n  Net volume    : {FormatSignedVolume(summary.NetVolumeM3)} m³" +
                                    (summary.NetVolumeM3 > 1.0 ? " (excess cut - surplus material to haul)" :
                                     summary.NetVolumeM3 < -1.0 ? " (excess fill - import material required)" : " (balanced)"));
                    ed.WriteMessage($"\n  Samples       : {summary.SampleCount} grid cells");
                }
                else
                {
                    ed.WriteMessage("\n  (Run LEAFTOPO first to compute cut/fill volumes.)");
                }

                // --- Step 7: Save grading result to drawing metadata ---
                var gradingProps = new DrawingProperties();
                // The elevation is stored in meters together with the mode from step 3, and Save
                // is then called on the properties object.
                gradingProps.Default.GradingElevationM = targetElevationM; // stored in meters (metric-normalised)
                gradingProps.Default.GradingMode       = defaultMode;
                gradingProps.Save();

                // Volumes are cast to int, truncating toward zero, so 12.9 m³ is sent as "12";
                // without terrain both counts are "0".
                Telemetry.TrackEvent("LEAFGRADE", new()
                {
                    ["command_status"] = "Succeeded",
                    ["count_cut_m3"] = summary != null ? ((int)summary.CutVolumeM3).ToString() : "0",
                    ["count_fill_m3"] = summary != null ? ((int)summary.FillVolumeM3).ToString() : "0"
                });
            }
            catch (System.Exception ex)
            {
                // Any exception not handled earlier ends here: the message is shown and a Failed
                // event is sent.
                ed.WriteMessage($"\nLEAFGRADE error: {ex.Message}");
                Telemetry.TrackEvent("LEAFGRADE", new() { ["command_status"] = "Failed" });
            }
            } // using Telemetry.BeginCommandScope
        }

        // ---------------------------------------------------------------------------
        // LEAFGRADEMULTI — polyline-driven per-pad grading
        // ---------------------------------------------------------------------------
        [CommandMethod("LEAFGRADEMULTI")]
        public void LeafGradeMultiCommand()
        {
            // Follows LEAFGRADE's flow, but the elevation mode is chosen once for every pad and
            // the pads come from a selection set instead of a single pick.
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db  = doc.Database;
            var ed  = doc.Editor;

            using (Telemetry.BeginCommandScope("LEAFGRADEMULTI"))
            {
            try
            {
                // --- Step 0: Terrain units (shared prompt with LEAFTOPO/LEAFTRACKER) ---
                if (!TerrainUnitsPrompt.TryPromptMetersPerDrawingUnit(ed, out double metersPerDrawingUnit, debug: false))
                    return;
                string unitLabel = metersPerDrawingUnit < 0.5 ? "ft" : "m";

                // --- Step 2: Read terrain ---
                var interpolator = TrackerCommand.TryReadTerrainInterpolator(db, metersPerDrawingUnit, null);
                bool hasTerrain = interpolator != null;
                if (!hasTerrain)
                    ed.WriteMessage("\nNote: no LEAFTOPO terrain data - run LEAFTOPO first to enable cut/fill volumes. Pads will be drawn without volume data.");

                // The step is computed once and shared by all pads; it is passed to the calculator
                // only when terrain exists.
                double gridStepM = hasTerrain
                    ? Math.Max((interpolator!.DrawingXMax - interpolator.DrawingXMin) / 50.0, 1.0)
                    : 1.0;

                // --- Step 3: Elevation mode ---
                bool useAuto = true;   // default: Auto (balanced cut/fill per pad)
                // Auto is the starting state; the keyword prompt or the no-terrain branch
                // overwrites these flags before any pad is graded.
                bool useManual = false;
                bool useClearance = false;
                double manualElevationM = 0.0;
                double clearanceM = 0.0; // set only when useClearance is true

                if (hasTerrain)
                {
                    var optKey = new PromptKeywordOptions(
                        "\nElevation mode for all pads [" + unitLabel + "] [Auto/Manual/Clearance] <Auto>: ");
                    optKey.Keywords.Add("Auto");
                    optKey.Keywords.Add("Manual");
                    optKey.Keywords.Add("Clearance");
                    optKey.AllowNone = true;
                    var keyRes = ed.GetKeywords(optKey);
                    if (keyRes.Status == PromptStatus.Cancel) return;

                    // At most one flag ends true: Enter or Auto sets useAuto, and a typed Manual
                    // or Clearance keyword sets its own flag.
                    useAuto = keyRes.Status == PromptStatus.None
                        || keyRes.StringResult.Equals("Auto", StringComparison.OrdinalIgnoreCase);
                    useManual = keyRes.Status == PromptStatus.OK
                        && keyRes.StringResult.Equals("Manual", StringComparison.OrdinalIgnoreCase);
                    useClearance = keyRes.Status == PromptStatus.OK
                        && keyRes.StringResult.Equals("Clearance", StringComparison.OrdinalIgnoreCase);

                    if (useManual)
                    {
                        // The manual default is the terrain minimum in drawing units, as in
                        // LEAFGRADE.
                        double defaultM = interpolator!.GetElevationRange().minElev / metersPerDrawingUnit;
                        var opt2 = new PromptDoubleOptions($"\nTarget elevation ({unitLabel}) <{defaultM:F2}>: ")
                        {
                            DefaultValue = defaultM
                        };
                        opt2.AllowNone = true;
                        opt2.AllowNegative = true;
                        var res2 = ed.GetDouble(opt2);
                        if (res2.Status == PromptStatus.Cancel) return;
                        // The entered value or default is converted to meters once and reused for
                        // every pad.
                        manualElevationM = (res2.Status == PromptStatus.None ? opt2.DefaultValue : res2.Value) * metersPerDrawingUnit;
                    }
                    else if (useClearance)
                    {
                        // Ask for clearance distance (in drawing units, converted to meters).
                        double clearanceDef = 0.6 / metersPerDrawingUnit; // 0.6 m default
                        var optC = new PromptDoubleOptions($"\nMinimum clearance above terrain ({unitLabel}) <{clearanceDef:F2}>: ")
                        {
                            DefaultValue = clearanceDef
                        };
                        optC.AllowNone = true;
                        optC.AllowNegative = false;
                        optC.AllowZero = true;
                        var resC = ed.GetDouble(optC);
                        if (resC.Status == PromptStatus.Cancel) return;
                        double clearanceRaw = resC.Status == PromptStatus.None ? optC.DefaultValue : resC.Value;
                        // Only the clearance distance is stored here; the elevation itself is
                        // computed separately for each pad inside the loop.
                        clearanceM = clearanceRaw * metersPerDrawingUnit;
                    }
                }
                else
                {
                    // No terrain: force manual.
                    useAuto = false;
                    // Without terrain the keyword prompt is skipped and every pad uses the single
                    // entered floor elevation.
                    useManual = true;
                    var opt = new PromptDoubleOptions("\nPad finished-floor elevation (" + unitLabel + ") <0.0>: ")
                    {
                        DefaultValue = 0.0
                    };
                    opt.AllowNone = true;
                    opt.AllowNegative = true;
                    var res = ed.GetDouble(opt);
                    if (res.Status == PromptStatus.Cancel) return;
                    manualElevationM = (res.Status == PromptStatus.None ? 0.0 : res.Value) * metersPerDrawingUnit;
                }

                // --- Step 4: Select pad polylines ---
                ed.WriteMessage("\nSelect pad boundary LWPolylines (window/crossing/pick, Enter=done):");
                // The filter keeps only entities whose DXF name is LWPOLYLINE, so other polyline
                // kinds cannot enter the selection.
                var filter = new SelectionFilter(new[]
                {
                    new TypedValue((int)DxfCode.Start, "LWPOLYLINE")
                });
                var selRes = ed.GetSelection(filter);
                if (selRes.Status == PromptStatus.Cancel) return;
                // An empty or unsuccessful selection ends the command without opening a
                // transaction or sending a telemetry event.
                if (selRes.Status != PromptStatus.OK || selRes.Value.Count == 0)
                {
                    ed.WriteMessage("\nNo polylines selected - LEAFGRADEMULTI cancelled.");
                    return;
                }

                var ids = selRes.Value.GetObjectIds();
                ed.WriteMessage($"\n{ids.Length} pad boundary polyline(s) selected.");

                // --- Step 5: Grade each pad ---
                double totalCut  = 0.0;
                double totalFill = 0.0;
                // nGraded counts only pads that reach the end of the loop body; skipped or failed
                // pads are left out of the count.
                int    nGraded   = 0;
                // Track the elevation of the last graded pad for the saved grading state.
                double lastElevationM = manualElevationM;

                // One transaction covers every pad, so all drawn boundaries and labels are
                // committed together; an exception at any pad leaves none of them in the drawing.
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                    EnsureLayer(tr, db, "LEAF-GRADE", colorIndex: 3);

                    for (int pi = 0; pi < ids.Length; pi++)
                    {
                        // Non-polyline ids and polylines with fewer than three vertices are
                        // skipped without a message; pad numbers still follow selection order, so
                        // skipped entries leave gaps in the numbering.
                        var poly = tr.GetObject(ids[pi], OpenMode.ForRead) as Polyline;
                        if (poly == null) continue;

                        var padBoundary = PolylineToPoints(poly);
                        if (padBoundary.Count < 3) continue;

                        // Resolve elevation for this pad.
                        double elevM;
                        // Manual is checked first; Clearance and Auto each need terrain, and the
                        // final else falls back to the manual value.
                        if (useManual)
                            elevM = manualElevationM;
                        else if (useClearance && hasTerrain)
                        {
                            try
                            {
                                // A clearance failure skips only this pad with a message, whereas
                                // LEAFGRADE ends the whole command on the same exception.
                                elevM = GradingCalculator.FindClearanceElevation(
                                    interpolator!, padBoundary, clearanceM, metersPerDrawingUnit, gridStepM);
                            }
                            catch (InvalidOperationException ex)
                            {
                                ed.WriteMessage($"\n  Pad {pi + 1}: clearance computation failed - {ex.Message}");
                                continue;
                            }
                        }
                        else if (useAuto && hasTerrain)
                            elevM = GradingCalculator.FindBalancedElevation(interpolator!, padBoundary, metersPerDrawingUnit, gridStepM, 30);
                        else
                            elevM = manualElevationM; // terrain absent fallback

                        // Overwritten for each resolved pad, so the saved elevation is the last
                        // one in selection order; if no pad resolves it keeps the manual value.
                        lastElevationM = elevM;

                        // Summary cut/fill.
                        CutFillResult? sum = null;
                        if (hasTerrain)
                        {
                            // Totals accumulate the meter-based volumes of each pad's own
                            // ComputeFlat result.
                            sum = GradingCalculator.ComputeFlat(interpolator!, elevM, padBoundary, metersPerDrawingUnit, gridStepM);
                            totalCut  += sum.CutVolumeM3;
                            totalFill += sum.FillVolumeM3;
                        }

                        // Draw pad boundary polyline.
                        var padPoly = new Polyline();
                        // As in LEAFGRADE, a closed copy is drawn; the selected originals were
                        // opened for read and stay unchanged.
                        for (int vi = 0; vi < padBoundary.Count; vi++)
                            padPoly.AddVertexAt(vi, new Point2d(padBoundary[vi].X, padBoundary[vi].Y), 0, 0, 0);
                        padPoly.Closed = true;
                        padPoly.Layer = "LEAF-GRADE";
                        btr.AppendEntity(padPoly);
                        tr.AddNewlyCreatedDBObject(padPoly, true);

                        // Label at centroid.
                        var (cx, cy) = Centroid(padBoundary);
                        // Same label sizing rule as LEAFGRADE, computed from this pad's own
                        // bounding box.
                        double labelH = Math.Max((GetBboxHeight(padBoundary) + GetBboxWidth(padBoundary)) / 2.0 * 0.05, 0.5 / metersPerDrawingUnit);
                        var label = new MText();
                        label.SetDatabaseDefaults();
                        label.Layer = "LEAF-GRADE";
                        label.TextHeight = labelH;
                        label.Location = new Point3d(cx, cy, 0);
                        // Each label carries the pad's 1-based selection index and its elevation
                        // in drawing units.
                        label.Contents = $"PAD {pi + 1}\\P{(elevM / metersPerDrawingUnit):F2} {unitLabel}";
                        btr.AppendEntity(label);
                        tr.AddNewlyCreatedDBObject(label, true);

                        ed.WriteMessage($"\n  Pad {pi + 1}: elev = {(elevM / metersPerDrawingUnit):F2} {unitLabel}" +
                                        (sum != null ? $"  cut={sum.CutVolumeM3:F1} m³  fill={sum.FillVolumeM3:F1} m³" : ""));
                        nGraded++;
                    }

                    tr.Commit();
                }

                ed.WriteMessage($"\n\nLEAFGRADEMULTI complete - {nGraded} pad(s) graded:");
                if (hasTerrain)
                {
                    // Net is total cut minus total fill, using the same one cubic meter band for
                    // "balanced" as LEAFGRADE.
                    double net = totalCut - totalFill;
                    ed.WriteMessage($"\n  Total cut     : {totalCut:F1} m³");
                    ed.WriteMessage($"\n  Total fill    : {totalFill:F1} m³");
                    ed.WriteMessage($"\n  Net (cut-fill): {FormatSignedVolume(net)} m³" +
                                    (net > 1.0 ? " (surplus cut)" : net < -1.0 ? " (import fill required)" : " (balanced)"));
                }

                // Save final grading state to drawing metadata (use last pad's elevation).
                var gradingProps = new DrawingProperties();
                // Store in meters; lastElevationM is already in meters (converted via metersPerDrawingUnit before grading).
                gradingProps.Default.GradingElevationM = lastElevationM;
                // Clearance is stored only when that keyword was chosen; Auto and Manual runs are
                // both stored as Manual.
                gradingProps.Default.GradingMode = useClearance ? GradingMode.Clearance : GradingMode.Manual;
                gradingProps.Save();

                // The pad count and truncated integer volume totals are sent; the totals stay 0
                // when terrain was missing.
                Telemetry.TrackEvent("LEAFGRADEMULTI", new()
                {
                    ["command_status"] = "Succeeded",
                    ["count_pads"] = nGraded.ToString(),
                    ["count_cut_m3"] = ((int)totalCut).ToString(),
                    ["count_fill_m3"] = ((int)totalFill).ToString()
                });
            }
            catch (System.Exception ex)
            {
                // Any uncaught failure in the flow reports its message and sends a Failed event.
                ed.WriteMessage($"\nLEAFGRADEMULTI error: {ex.Message}");
                Telemetry.TrackEvent("LEAFGRADEMULTI", new() { ["command_status"] = "Failed" });
            }
            } // using Telemetry.BeginCommandScope
        }

        // ---------------------------------------------------------------------------
        // LEAFGRADECLEARANCE — points the user to the Clearance keyword of LEAFGRADE
        // ---------------------------------------------------------------------------
        [CommandMethod("LEAFGRADECLEARANCE")]
        public void LeafGradeClearanceCommand()
        {
            // Does no grading: it writes one guidance line built by UnavailableCommandText.Line
            // and records the run as Succeeded.
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            using (Telemetry.BeginCommandScope("LEAFGRADECLEARANCE"))
            {
                ed.WriteMessage(
                    "\n" + UnavailableCommandText.Line("LEAFGRADECLEARANCE",
                        "Run LEAFGRADE and choose the Clearance keyword at the elevation prompt; it gives the same result") + "\n");
                Telemetry.TrackEvent("LEAFGRADECLEARANCE", new() { ["command_status"] = "Succeeded" });
            }
        }

        // ---------------------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------------------

        private static List<(double X, double Y)> PolylineToPoints(Polyline poly)
        {
            // Capacity matches the vertex count; only vertex coordinates are read, so bulge arcs
            // become straight edges and the Closed flag is not consulted, closure being set on the
            // drawn copies instead.
            var list = new List<(double, double)>(poly.NumberOfVertices);
            for (int i = 0; i < poly.NumberOfVertices; i++)
            {
                var p = poly.GetPoint2dAt(i);
                list.Add((p.X, p.Y));
            }
            return list;
        }

        /// <summary>
        /// Returns the plain average of the vertices, which equals the area centroid for a
        /// rectangle but leans toward densely spaced vertices on other shapes; an empty list would
        /// give NaN, which callers avoid by requiring three vertices.
        /// </summary>
        private static (double cx, double cy) Centroid(IReadOnlyList<(double X, double Y)> pts)
        {
            double sx = 0, sy = 0;
            foreach (var (x, y) in pts) { sx += x; sy += y; }
            return (sx / pts.Count, sy / pts.Count);
        }

        /// <summary>
        /// One pass tracking minimum and maximum X; for (2,5),(10,5),(10,8) the width is 8. With no
        /// points the result is a meaningless negative value, so callers pass non-empty lists.
        /// </summary>
        private static double GetBboxWidth(IReadOnlyList<(double X, double Y)> pts)
        {
            double minX = double.MaxValue, maxX = double.MinValue;
            foreach (var (x, _) in pts) { if (x < minX) minX = x; if (x > maxX) maxX = x; }
            return maxX - minX;
        }

        /// <summary>
        /// Same pass over Y; the example points above give a height of 3.
        /// </summary>
        private static double GetBboxHeight(IReadOnlyList<(double X, double Y)> pts)
        {
            double minY = double.MaxValue, maxY = double.MinValue;
            foreach (var (_, y) in pts) { if (y < minY) minY = y; if (y > maxY) maxY = y; }
            return maxY - minY;
        }

        /// <summary>
        /// Creates the named layer with an ACI color only when it is missing, and an existing layer
        /// keeps its current color. It needs the caller's open transaction, which also takes
        /// ownership of the new record.
        /// </summary>
        private static void EnsureLayer(Transaction tr, Database db, string name, short colorIndex)
        {
            var ltab = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!ltab.Has(name))
            {
                // The table is opened for read and upgraded to write only when a record actually
                // has to be added.
                ltab.UpgradeOpen();
                var ltr = new LayerTableRecord
                {
                    Name  = name,
                    Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                                Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex)
                };
                ltab.Add(ltr);
                tr.AddNewlyCreatedDBObject(ltr, true);
            }
        }
    }
}
