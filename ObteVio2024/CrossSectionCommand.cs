// CrossSectionCommand — LEAFCROSS command.
// Draws a topographic profile along a cut line using the current LEAFTOPO/LEAFIMPORT
// terrain data.  Profiles are drawn with distance along the cut line on the X axis and
// elevation on the Y axis, both converted from metres to drawing units.
//
// Usage: LEAFCROSS
//   Choose cut-line method (2-Points, Polyline, Multiple):
//     2-Points  — type two points; the line runs between them directly.
//     Polyline  — pick an existing LWPolyline; every vertex is used as a cut-line node.
//     Multiple  — select multiple LWPolylines, each becomes its own profile, batch drawn.
//   Specify the number of sample segments (default 25).
//   Pick the bottom-left insertion point for the drawing.
//
// In Polyline mode the cut line follows the vertices of the selected polyline.
// Multiple cut-lines are stacked vertically, separated by an auto-calculated gap.
using System;
using System.Collections.Generic;
using System.Linq;
using Test1.Telemetry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio
{
    public class CrossSectionCommand
    {
        public const string LayerName = "LEAF-PROFILE";

        [CommandMethod("LEAFCROSS")]
        public void LeafCrossCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            using (Telemetry.BeginCommandScope("LEAFCROSS"))
            try
            {
                // If the units prompt returns false, the command stops before any terrain is read.
                // The metres-per-unit value it yields is then used both to read the terrain and to
                // scale every drawn coordinate.
                if (!TerrainUnitsPrompt.TryPromptMetersPerDrawingUnit(ed, out double metersPerUnit, false))
                    return;

                // A null interpolator means no terrain grid could be read from this database.
                // Every mode below needs one, so the command stops here with a hint.
                TerrainGridInterpolator interp = TrackerCommand.TryReadTerrainInterpolator(db, metersPerUnit);
                if (interp == null)
                {
                    ed.WriteMessage("\nNo LEAFTOPO terrain data found. Run LEAFTOPO or LEAFIMPORT first.");
                    return;
                }

                // ── 1. Cut-line method ────────────────────────────────────────
                var methodOpts = new PromptKeywordOptions(
                    "\nDefine cut line [2-Points/Polyline/Multiple] <2-Points>: ")
                {
                    AllowNone = true
                };
                methodOpts.Keywords.Add("2-Points");
                methodOpts.Keywords.Add("Polyline");
                methodOpts.Keywords.Add("Multiple");

                PromptResult methodPr = ed.GetKeywords(methodOpts);
                // Only Cancel aborts. Enter (None) and any other non-OK status fall through to the
                // 2-Points default on the next line.
                if (methodPr.Status == PromptStatus.Cancel) return;

                string method = methodPr.Status == PromptStatus.OK
                    ? methodPr.StringResult
                    : "2-Points";

                List<(double X, double Y)> cutLinePoints;

                // The keyword is compared without regard to case. Multiple mode runs its own
                // prompts, sampling and drawing, and returns from inside this branch. It never
                // reaches the shared validation below.
                if (method.Equals("Multiple", StringComparison.OrdinalIgnoreCase))
                {
                    // ── Multiple mode: select many polylines, stack vertically ──

                    // ── 2. Sample count ────────────────────────────────────────
                    var countOpts = new PromptIntegerOptions("\nSamples per segment <25>: ")
                    {
                        DefaultValue = 25,
                        AllowNone = true,
                        AllowNegative = false,
                        AllowZero = false,
                        LowerLimit = 2,
                        UpperLimit = 500
                    };
                    PromptIntegerResult countPr = ed.GetInteger(countOpts);
                    if (countPr.Status == PromptStatus.Cancel) return;
                    // The prompt enforces the 2..500 range. Pressing Enter gives None, which maps
                    // to the same 25 as the prompt's default.
                    int samples = countPr.Status == PromptStatus.None ? 25 : countPr.Value;

                    // In this mode the insertion point is asked for before the selection, the
                    // reverse of the single-profile flow. Every profile shares this X, and only Y
                    // advances.
                    var insOptsM = ed.GetPoint("\nBatch insertion point (bottom-left of first profile): ");
                    if (insOptsM.Status != PromptStatus.OK) return;
                    double startInsX = insOptsM.Value.X, startInsY = insOptsM.Value.Y;

                    var psoOpts = new PromptSelectionOptions();
                    psoOpts.MessageForAdding = "\nSelect cut-line LWPolylines: ";
                    // The DXF filter limits the selection to lightweight polylines. The loop below
                    // still checks the type and skips any with fewer than two vertices.
                    var filter = new SelectionFilter(new[] {
                        new TypedValue((int)DxfCode.Start, "LWPOLYLINE")
                    });
                    PromptSelectionResult psr = ed.GetSelection(psoOpts, filter);
                    if (psr.Status != PromptStatus.OK) return;
                    SelectionSet selSet = psr.Value;

                    (double ElevationMinM, double ElevationMaxM) batchRange =
                        interp.GetElevationRange();

                    // Collect all polyline vertex lists
                    var allCutLines = new List<List<(double X, double Y)>>();
                    // All vertex lists are copied out in one read-only transaction and committed
                    // before any drawing starts. Each DrawProfile call then opens and commits its
                    // own transaction, so profiles drawn before a later failure stay in the
                    // drawing.
                    using (Transaction trR = db.TransactionManager.StartTransaction())
                    {
                        foreach (SelectedObject so in selSet)
                        {
                            if (!(trR.GetObject(so.ObjectId,
                                    OpenMode.ForRead) is Polyline poly) ||
                                poly.NumberOfVertices < 2) continue;
                            var pts = new List<(double X, double Y)>();
                            for (int v = 0; v < poly.NumberOfVertices; v++)
                            {
                                Point2d pt = poly.GetPoint2dAt(v);
                                // Only the vertices are copied. For a closed polyline, no segment
                                // from the last vertex back to the first is added.
                                pts.Add((pt.X, pt.Y));
                            }
                            allCutLines.Add(pts);
                        }
                        trR.Commit();
                    }

                    // Sample and draw each profile
                    int drawn = 0;
                    double curInsY = startInsY;
                    foreach (var pts in allCutLines)
                    {
                        List<ProfilePoint> prof;
                        // Any sampling exception skips only this polyline. The rest of the batch
                        // continues and no message is written.
                        try { prof = TerrainProfileCalculator.SamplePolyline(interp, pts, samples); }
                        catch { continue; }
                        // This mirrors the two-vertex minimum in DrawProfile, so every profile
                        // counted in drawn really produces an entity.
                        if (prof.FindAll(p => !double.IsNaN(p.ElevationM)).Count < 2) continue;

                        DrawProfile(db, ed, prof, startInsX, curInsY, metersPerUnit);
                        drawn++;

                        // Step up by the elevation span plus a gap of 10% of the profile length (at least 5 units)
                        double profLengthU = prof[prof.Count - 1].DistanceM / metersPerUnit;
                        // Example: a 300 m profile at 1 metre per unit is 300 units long, giving a
                        // 30-unit gap. A grid range of 40..90 m then moves the next profile up 50
                        // + 30 = 80 units. A 20-unit profile would get the 5-unit minimum gap
                        // instead of 2.
                        double gapU        = Math.Max(5.0, profLengthU * 0.1);
                        curInsY += (batchRange.ElevationMaxM -
                                    batchRange.ElevationMinM) / metersPerUnit + gapU;
                    }

                    ed.WriteMessage($"\nLEAFCROSS complete: {drawn} profile(s) drawn on layer {LayerName}.");
                    // The reported count is profiles actually drawn. It can be lower than the
                    // number selected when polylines are skipped.
                    Telemetry.TrackEvent("LEAFCROSS", new Dictionary<string, string>
                    {
                        { "command_status", "Succeeded" },
                        { "count_profiles", drawn.ToString() }
                    });
                    return; // multiple mode complete
                }
                else if (method.Equals("Polyline", StringComparison.OrdinalIgnoreCase))
                {
                    // ── Polyline mode: user picks an existing LWPolyline ──────
                    // Vertices of the selected polyline become cut-line nodes.
                    var entOpts = new PromptEntityOptions("\nSelect cut-line LWPolyline: ");
                    // AutoCAD requires the reject message to be set before AddAllowedClass.
                    // Without that order, adding the class throws.
                    entOpts.SetRejectMessage("\nPlease select an LWPolyline.");
                    // With exactMatch false, subclasses of Polyline are also accepted by the pick.
                    entOpts.AddAllowedClass(typeof(Polyline), exactMatch: false);
                    PromptEntityResult entRes = ed.GetEntity(entOpts);
                    if (entRes.Status != PromptStatus.OK) return;

                    cutLinePoints = new List<(double, double)>();
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // The entity is re-checked after opening. A failed cast aborts the read
                        // transaction and ends the command.
                        if (!(tr.GetObject(entRes.ObjectId,
                                OpenMode.ForRead) is Polyline poly))
                        {
                            tr.Abort(); ed.WriteMessage("\nSelected entity is not an LWPolyline."); return;
                        }
                        for (int i = 0; i < poly.NumberOfVertices; i++)
                        {
                            Point2d pt = poly.GetPoint2dAt(i);
                            cutLinePoints.Add((pt.X, pt.Y));
                        }
                        tr.Commit();
                    }
                }
                else
                {
                    // ── 2-Points mode: two-click cut line ──────────────────────
                    var ptOpts1 = ed.GetPoint("\nFirst point of cut line: ");
                    if (ptOpts1.Status != PromptStatus.OK) return;

                    var ptOpts2 = ed.GetPoint("\nSecond point of cut line: ");
                    if (ptOpts2.Status != PromptStatus.OK) return;

                    cutLinePoints = new List<(double, double)>
                    {
                        (ptOpts1.Value.X, ptOpts1.Value.Y),
                        (ptOpts2.Value.X, ptOpts2.Value.Y)
                    };
                }

                // Only Polyline mode can reach this with fewer than two points, for example from a
                // single-vertex polyline. 2-Points mode always supplies exactly two.
                if (cutLinePoints.Count < 2)
                {
                    ed.WriteMessage("\nNeed at least 2 points to define a cut line."); return;
                }

                // ── 2. Sample count ────────────────────────────────────────────
                var lcountOpts = new PromptIntegerOptions("\nSamples per segment <25>: ")
                {
                    DefaultValue = 25,
                    AllowNone = true,
                    AllowNegative = false,
                    AllowZero = false,
                    LowerLimit = 2,
                    UpperLimit = 500
                };
                PromptIntegerResult lcountPr = ed.GetInteger(lcountOpts);
                if (lcountPr.Status == PromptStatus.Cancel) return;
                int lsamples = lcountPr.Status == PromptStatus.None ? 25 : lcountPr.Value;

                // ── 3. Sample terrain along polyline ──────────────────────────
                List<ProfilePoint> profile;
                // Only ArgumentException is reported here as a profile error. Any other exception
                // falls to the outer catch and is tracked as a failed command.
                try
                {
                    profile = TerrainProfileCalculator.SamplePolyline(interp, cutLinePoints, lsamples);
                }
                catch (ArgumentException sampleEx)
                {
                    ed.WriteMessage("\nProfile error: " + sampleEx.Message);
                    return;
                }

                // ── 4. Validate ────────────────────────────────────────────────
                List<ProfilePoint> validPts = profile.FindAll(p => !double.IsNaN(p.ElevationM));
                // Samples off the terrain carry NaN elevations. Fewer than two real ones cannot
                // form a line, so the command stops before asking for an insertion point.
                if (validPts.Count < 2)
                {
                    ed.WriteMessage("\nProfile has fewer than 2 valid terrain points. " +
                                    "Check that the cut line crosses the terrain area.");
                    return;
                }

                // The last sample's distance is taken as the total length along the cut line, and
                // is reported in metres.
                double totalDistM = profile[profile.Count - 1].DistanceM;
                (double ElevationMinM, double ElevationMaxM) elevRange = interp.GetElevationRange();

                // ── 6. Insertion point ─────────────────────────────────────────
                var insOpts = ed.GetPoint($"\nProfile drawing insertion point (bottom-left of profile): ");
                if (insOpts.Status == PromptStatus.Cancel) return;

                // A non-OK status that is not Cancel places the profile at the drawing origin.
                double insX = insOpts.Status == PromptStatus.OK ? insOpts.Value.X : 0;
                double insY = insOpts.Status == PromptStatus.OK ? insOpts.Value.Y : 0;

                // ── 9. Draw the profile ────────────────────────────────────────
                DrawProfile(db, ed, profile, insX, insY, metersPerUnit);

                // ── 10. Report ────────────────────────────────────────────────
                ed.WriteMessage($"\nLEAFCROSS complete:");
                // Segments are vertices minus one. For example, a four-vertex polyline reports 3
                // segments.
                ed.WriteMessage($"\n  Cut line      : {cutLinePoints.Count - 1} segment(s),  {totalDistM:F1} m total");
                ed.WriteMessage($"\n  Sample points : {profile.Count} total, {validPts.Count} on terrain");
                ed.WriteMessage($"\n  Elev range    : {elevRange.ElevationMinM:F1} to {elevRange.ElevationMaxM:F1} m (terrain grid)");
                ed.WriteMessage($"\n  Profile drawn on layer {LayerName}.");

                Telemetry.TrackEvent("LEAFCROSS", new Dictionary<string, string>
                {
                    { "command_status", "Succeeded" },
                    { "count_samples", profile.Count.ToString() },
                    { "count_valid_samples", validPts.Count.ToString() }
                });
            }
            catch (System.Exception ex)
            {
                // Any unhandled exception from prompting, sampling or drawing ends up here. It is
                // shown to the user and tracked as Failed.
                ed.WriteMessage("\nLEAFCROSS error: " + ex.Message);
                Telemetry.TrackEvent("LEAFCROSS", new Dictionary<string, string>
                {
                    { "command_status", "Failed" }
                });
            }
        }

        /// <summary>
        /// Each call opens, and either commits or aborts, its own transaction. The layer and the
        /// polyline are therefore added together or not at all. X is distance along the cut and Y
        /// is absolute elevation, both divided by metresPerUnit. Example: at 0.001 m per unit, a
        /// 12.5 m distance becomes 12500 units.
        /// </summary>
        private static void DrawProfile(
            Database db, Editor ed,
            List<ProfilePoint> profile,
            double insX, double insY,
            double metersPerUnit)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The polyline goes into whatever space is current, model or paper, because
                // CurrentSpaceId is used.
                var btr = (BlockTableRecord)tr.GetObject(
                    db.CurrentSpaceId, OpenMode.ForWrite);

                EnsureLayer(tr, db, LayerName);

                // Draw as an LWPolyline elevation curve in drawing units
                var poly = new Polyline();
                poly.Layer = LayerName;
                int vIdx = 0;
                foreach (ProfilePoint p in profile)
                {
                    // NaN samples are dropped. The polyline then joins the nearest valid samples
                    // on either side of an off-terrain gap with a straight segment.
                    if (double.IsNaN(p.ElevationM)) continue;
                    double drawX = insX + (p.DistanceM / metersPerUnit);
                    double drawY = insY + (p.ElevationM / metersPerUnit);
                    poly.AddVertexAt(vIdx++, new Point2d(drawX, drawY), 0, 0, 0);
                }

                if (vIdx < 2)
                {
                    // Aborting also rolls back a layer that EnsureLayer created in this same
                    // transaction.
                    tr.Abort();
                    ed.WriteMessage("\nNot enough terrain coverage to draw profile.");
                    return;
                }

                btr.AppendEntity(poly);
                tr.AddNewlyCreatedDBObject(poly, true);

                tr.Commit();
            }
        }

        private static void EnsureLayer(Transaction tr, Database db, string name)
        {
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // The table is opened for write only when the layer is missing. An existing layer
            // keeps its current colour and settings.
            if (!lt.Has(name))
            {
                lt.UpgradeOpen();
                var col = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                    ColorMethod.ByAci, 4); // cyan
                var ltr = new LayerTableRecord { Name = name, Color = col };
                lt.Add(ltr);
                tr.AddNewlyCreatedDBObject(ltr, true);
            }
        }
    }
}
