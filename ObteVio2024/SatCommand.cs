using Test1.Telemetry;
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// LEAFSAT: Single-axis tracker row layout generator.
    /// </summary>
    public class SatCommand
    {
        /// <summary>
        /// Entry point for the LEAFSAT command. Every early return before the row generator leaves
        /// the drawing untouched, and a cancelled prompt ends the command without a telemetry
        /// event.
        /// </summary>
        [CommandMethod("LEAFSAT")]
        public void LeafSatCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            // The telemetry scope wraps the whole try, so both the success and failure events are
            // sent from inside it.
            using (Telemetry.BeginCommandScope("LEAFSAT"))
            try
            
            {
                var peo = new PromptEntityOptions("\nSelect site boundary LWPolyline: ");
                peo.SetRejectMessage("\nPlease select an LWPolyline.");
                // Passing false for exactMatch also admits classes derived from Polyline; the "as
                // Polyline" cast below is a second guard.
                peo.AddAllowedClass(typeof(Polyline), false);
                PromptEntityResult per = ed.GetEntity(peo);
                if (per.Status != PromptStatus.OK) return;

                // Extract polygon
                var polyPoints = new List<(double X, double Y)>();
                bool isClosed = false;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Polyline poly = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Polyline;
                    if (poly == null)
                    {
                        ed.WriteMessage("\nSelected entity is not an LWPolyline.");
                        return;
                    }
                    // Read before the transaction closes; only used to decide whether to warn,
                    // since the generator closes the ring either way.
                    isClosed = poly.Closed;
                    for (int i = 0; i < poly.NumberOfVertices; i++)
                    {
                        Point2d pt = poly.GetPoint2dAt(i);
                        polyPoints.Add((pt.X, pt.Y));
                    }
                    tr.Commit();
                }

                // Fewer than three vertices encloses no area, so no row could be clipped against
                // it.
                if (polyPoints.Count < 3)
                {
                    ed.WriteMessage("\nPolyline must have at least 3 vertices.");
                    return;
                }
                // Hardening for the "LEAFSAT only produces 3 rows" class of
                // bug: TrackerRowGenerator clips each row against the *closed*
                // polygon ring, so an open polyline silently becomes a closed
                // ring by connecting last vertex -> first vertex as a straight
                // line. That produces a far smaller usable polygon than the
                // user likely expects and the downstream failure looks like a
                // code bug. Surface a warning so the user can re-pick or
                // confirm the interpretation.
                if (!isClosed)
                {
                    ed.WriteMessage("\n⚠ Selected polyline is not closed — LEAFSAT will still treat it as a closed " +
                                    "ring, but this may not be the intended site boundary. Verify the pick if the " +
                                    "resulting layout looks too small.");
                }

                // Compute bbox
                double polyXMin = double.MaxValue, polyXMax = double.MinValue;
                // Starting at MaxValue/MinValue means the first vertex sets all four bounds; the
                // three-vertex check above guarantees they are real values.
                double polyYMin = double.MaxValue, polyYMax = double.MinValue;
                foreach (var (X, Y) in polyPoints)
                {
                    if (X < polyXMin) polyXMin = X;
                    if (X > polyXMax) polyXMax = X;
                    if (Y < polyYMin) polyYMin = Y;
                    if (Y > polyYMax) polyYMax = Y;
                }

                // Prompt for the drawing unit, seeded from the stored feet/metre setting.
                bool drawingIsFeet = false;
                // A missing or unreadable stored setting falls back to metres as the prompt
                // default instead of aborting the command.
                try { drawingIsFeet = new DrawingProperties().Default.DrawingUnitIsFeet; } catch { /* ignore */ }

                double meters;
                if (!TerrainUnitsPrompt.TryPromptMetersPerDrawingUnit(ed, out meters, drawingIsFeet, db)) return;

                // Module spec is now an independent prompt — not locked to tracker method.
                var moduleSpec = TrackerCommand.PromptOrUseStoredModule(ed, metersPerUnit: meters);
                // A null spec means the user cancelled the module prompt.
                if (moduleSpec == null) return;

                // Read LEAFSPACING minimum pitch BEFORE the GCR prompt so we can seed
                // GCR at 0.40 by default but clamp / warn if the seed would produce
                // a pitch below the fixed-tilt minimum.
                double leafSpacingMin = 0.0;
                // Zero here means no LEAFSPACING minimum is stored, and the GCR seed stays at
                // 0.40.
                try { leafSpacingMin = new DrawingProperties().Default.LeafSpacingMinPitchM; } catch { /* ignore */ }

                double gcrDefault = 0.40;
                bool gcrFromDefault = false;
                if (leafSpacingMin > 0.001 && moduleSpec.CrossAxisM > 0)
                {
                    // GCR is cross-axis width over pitch, so the minimum pitch caps GCR. Example:
                    // a 2.0 m module with a 5.0 m minimum pitch gives 0.40.
                    double maxGcr = moduleSpec.CrossAxisM / leafSpacingMin;
                    // The seed only replaces 0.40 when it lands strictly between 0.01 and 0.99, so
                    // tiny or above-one ratios from odd stored values are ignored.
                    if (maxGcr > 0.01 && maxGcr < 0.99) { gcrDefault = maxGcr; gcrFromDefault = true; }
                }

                var gcrOpts = TerrainPrompt.Double(GcrPrompt.Label(gcrFromDefault), gcrDefault, allowZero: false);
                double gcr = 0.0;
                if (!GcrPrompt.TryResolve(
                    () => TerrainPrompt.Read(ed, gcrOpts),
                    msg => ed.WriteMessage("\n" + msg),
                    out gcr)) return;

                double latDefault = 35.0;
                double siteLon = 0.0;
                ShadeCommand.TryReadLatLon(db, ref latDefault, ref siteLon);
                // The "[from LEAFTOPO]" label is chosen by comparing against the 35.0 fallback, so
                // a stored latitude of exactly 35.0 still shows the plain label.
                var latOpts = TerrainPrompt.Double(latDefault != 35.0
                    ? "\nSite latitude (degrees, +ve = north) [from LEAFTOPO]: "
                    : "\nSite latitude (degrees, +ve = north): ",
                    latDefault, allowZero: true, allowNegative: true);
                var latCoord = TerrainPrompt.Read(ed, latOpts);
                if (!latCoord.HasValue) return;
                double latDeg = latCoord.Value;

                // Tracker axis azimuth
                var azOpts = TerrainPrompt.Double("\nTracker axis azimuth (0=N-S): ", 0.0,
                    allowZero: true, allowNegative: true);
                var azCoord = TerrainPrompt.Read(ed, azOpts);
                if (!azCoord.HasValue) return;
                double azimuthDeg = azCoord.Value;

                // Compute pitch from GCR
                double pitchM = TrackerRowGenerator.PitchFromGcr(moduleSpec.CrossAxisM, gcr);

                // The shade-limit angle uses the same fixed maximum tilt that TrackerDrawer writes
                // into each row's XData.
                double shadeLimit = BacktrackingCalculator.ComputeShadeLimitAngle(gcr, TrackerDrawer.DefaultMaxTiltDeg);


                ed.WriteMessage($"\n--- LEAFSAT Layout Parameters ---");
                // Extents are in drawing units; multiplying by metres-per-unit reports them in
                // metres.
                ed.WriteMessage($"\n  Boundary bbox: {(polyXMax - polyXMin) * meters:F1} m x " +
                                $"{(polyYMax - polyYMin) * meters:F1} m (a degenerate layout is usually a " +
                                $"mis-pick if this looks smaller than the intended site).");
                ed.WriteMessage($"\n  Module: {moduleSpec.CrossAxisM:F3} m × {moduleSpec.AlongAxisM:F3} m");
                ed.WriteMessage($"\n  GCR:    {gcr:F3} ({gcr:P1})");
                ed.WriteMessage($"\n  Pitch:  {pitchM:F2} m (auto-computed from GCR)");
                // The 1 mm tolerance keeps a pitch derived from the LEAFSPACING-seeded GCR from
                // warning about itself through rounding.
                if (leafSpacingMin > 0.0 && pitchM < leafSpacingMin - 0.001)
                    ed.WriteMessage($"\n  ⚠ LEAFSPACING minimum is {leafSpacingMin:F2} m - " +
                                    $"current GCR produces {pitchM:F2} m which may cause inter-row shading.");
                ed.WriteMessage($"\n  Lat:    {latDeg:F1}°");
                ed.WriteMessage($"\n  Shade Limit Angle: {shadeLimit:F1}° (sun elevation below which inter-row shading begins at max {TrackerDrawer.DefaultMaxTiltDeg:F0}° tilt)");

                // Print backtracking table
                PrintBacktrackingTable(ed, latDeg, gcr);

                ed.WriteMessage("\nGenerating tracker layout…");

                // Load terrain slope data for variable pitch.
                // `meters` is the same value we pass to the row generator —
                // keep them in sync so the terrain sampler converts the
                // cached mesh into world-space meters without guessing.
                var terrainData = TrackerCommand.TryReadTerrain(db, meters);
                if (terrainData != null)
                {
                    ed.WriteMessage("\nTerrain slope data found - applying variable row pitch.");

                    // Guard: the terrain mesh and the picked site boundary
                    // are different geometric extents. If the boundary is
                    // much smaller than the terrain's own bbox, users
                    // almost always picked the wrong polyline (e.g. an
                    // inner row-block polyline inside a larger site
                    // outline). Warn loudly instead of silently emitting
                    // a 3-row grid.
                    double terrainXExtent = Math.Abs(terrainData.DrawingXMax - terrainData.DrawingXMin);
                    double boundaryXExtent = polyXMax - polyXMin;
                    // Warns when the boundary is under 20% of the terrain width. Example: terrain
                    // 1000 units wide gives a 200-unit threshold. The 1e-9 guard skips degenerate
                    // terrain.
                    if (terrainXExtent > 1e-9 && boundaryXExtent < terrainXExtent * 0.2)
                    {
                        ed.WriteMessage($"\n⚠ Boundary X-extent ({boundaryXExtent * meters:F1} m) is much " +
                                        $"narrower than the loaded terrain's X-extent ({terrainXExtent * meters:F1} m). " +
                                        "Double-check that the picked polyline is the real site boundary and " +
                                        "not a fragment of the terrain mesh.");
                    }
                }

                // Generate rows
                var rows = TrackerRowGenerator.Generate(
                    polyPoints, pitchM, moduleSpec,
                    meters, azimuthDeg, terrainData);

                // No rows means nothing is drawn and the shade limit is not persisted.
                if (rows.Count == 0)
                {
                    ed.WriteMessage("\nNo tracker rows fit within the boundary at the computed pitch.");
                    return;
                }

                // Draw and persist — source_command distinguishes LEAFSAT rows from LEAFTRACK rows.
                TrackerDrawer.DrawRows(db, rows, moduleSpec, meters, azimuthDeg, pitchM, "LEAFSAT");

                // Persist the shade-limit angle onto the drawing's custom dictionary.
                var satDpPersist = new DrawingProperties();
                // Saved only after the rows are drawn, so an aborted or empty layout leaves the
                // stored value unchanged.
                satDpPersist.Default.ShadeLimitAngleDeg = shadeLimit;
                satDpPersist.Save();

                // Summary
                var bt = TrackerBomCalculator.Compute(rows, moduleSpec);
                ed.WriteMessage($"\nLEAFSAT complete - {bt.TotalRows} tracker rows, " +
                                $"{bt.TotalModules} module slots, GCR = {gcr:P1}, SLA = {shadeLimit:F1}°.");
                ed.WriteMessage($"\n  Tube: {bt.TotalTubeLengthM:F1} m  |  Piles (est.): {bt.TotalPiles}" +
                                $"  |  Drives: {bt.TotalDriveUnits}");
                // Capacity is printed only when positive, so no 0 kWp line appears.
                if (bt.TotalDcCapacityKwp > 0)
                    ed.WriteMessage($"\n  DC capacity: {bt.TotalDcCapacityKwp:F1} kWp");
                Telemetry.TrackEvent("LEAFSAT", new Dictionary<string, string>
                {
                    { "command_status", "Succeeded" },
                    { "count_rows", bt.TotalRows.ToString() },
                    { "count_modules", bt.TotalModules.ToString() }
                });
            }
            catch (System.Exception ex)
            {
                // Any exception is reported on the command line and sent as a Failed event; it
                // does not propagate to AutoCAD.
                ed.WriteMessage($"\nLEAFSAT error: {ex.Message}");
                Telemetry.TrackEvent("LEAFSAT", new Dictionary<string, string>
                {
                    { "command_status", "Failed" }
                });
            }
        }

        // ── Backtracking table printer ──────────────────────────────────

        /// <summary>
        /// Prints a table of hour angle → ideal angle → backtrack angle.
        /// This is a reference table showing how the tracker backtracks across the day.
        /// </summary>
        private static void PrintBacktrackingTable(Editor ed, double latDeg, double gcr)
        {
            ed.WriteMessage("\n\n  Backtracking table (equinox, decl=0°):");
            ed.WriteMessage("\n  Hour Angle | Ideal Track | Backtrack | Reduced?");
            ed.WriteMessage("\n  -----------|-------------|-----------|--------");

            // Declination 0 fixes the table to the equinox sun path, so it is a reference at one
            // date, not the site's full year.
            var table = BacktrackingCalculator.GenerateTable(latDeg, gcr, declinationDeg: 0);
            foreach (var entry in table)
            {
                string flag = entry.IsBacktracking ? "YES" : "-  ";
                // The three-part format string forces a sign on every value and prints zero as
                // "+0.0" so the columns stay aligned.
                ed.WriteMessage($"\n  {entry.HourAngleDeg,8:+0.0;-0.0;+0.0}°  | " +
                                $"{entry.IdealAngleDeg,9:+0.0;-0.0;+0.0}°  | " +
                                $"{entry.BacktrackAngleDeg,7:+0.0;-0.0;+0.0}°  | {flag}");
            }
        }
    }
}
