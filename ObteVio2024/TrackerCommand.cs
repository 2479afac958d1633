/*
 * Runs the LEAFTRACK command: it reads the vertices of a picked polyline and asks for drawing
 * units, pitch, module size and axis azimuth. It passes these, with any stored terrain grid, to
 * TrackerRowGenerator, draws the rows it returns and prints a bill-of-materials summary. Prompted
 * lengths are in drawing units and are multiplied by metersPerUnit into metres before generation;
 * the boundary vertices stay in drawing units. Every early return (cancelled prompt, bad
 * selection, no rows) skips telemetry, so only full success or a thrown exception records an
 * event. The static helpers read module settings and LEAFTOPO grids and are internal, so other
 * classes in the assembly can call them.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Core.Shading;
using ObteVio.Core.Terrain;
using Test1.Telemetry;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ObteVio
{
    /// <summary>
    /// LEAFTRACK -- single-axis tracker layout command.
    ///
    /// Workflow:
    ///   1. Select LWPolyline site boundary.
    ///   2. Enter metersPerUnit (LEAFUNITS pattern).
    ///   3. Enter row-to-row pitch, module dims and axis azimuth; GCR is derived.
    ///   4. TrackerRowGenerator produces TrackerRow records inside the boundary.
    ///   5. TrackerDrawer writes the row geometry to the drawing.
    ///   6. TrackerBomCalculator estimates tube length, piles, drives and DC capacity.
    ///
    /// </summary>
    public class TrackerCommand
    {
        [CommandMethod("LEAFTRACK")]
        public void LeafTrackCommand()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            // The using wraps the whole try/catch, so the telemetry scope is disposed after
            // success, after the catch, and on every early return.
            using (Telemetry.BeginCommandScope("LEAFTRACK"))
            try
            {
                // -------------------------------------------------------
                // Step 1: select LWPolyline boundary
                // -------------------------------------------------------
                PromptEntityOptions peo = new PromptEntityOptions("\nSelect site boundary LWPolyline: ");
                peo.SetRejectMessage("\nPlease select an LWPolyline.");
                // Passing false accepts exact Polyline entities only, not subclasses.
                peo.AddAllowedClass(typeof(Polyline), false);
                PromptEntityResult per = ed.GetEntity(peo);
                // Escape or any other non-OK status ends the command silently.
                if (per.Status != PromptStatus.OK) return;

                // Extract vertices
                var verticesList = new System.Collections.Generic.List<(double x, double y)>();
                // Vertices are copied into plain tuples in drawing units inside a short read-only
                // transaction; only vertex points are taken, and arc bulges are not read.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    Polyline pline = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Polyline;
                    // The as-cast guards against an object that is not a Polyline; returning
                    // inside the using still disposes the transaction.
                    if (pline == null) { ed.WriteMessage("\nSelected entity is not an LWPolyline."); return; }
                    int n = pline.NumberOfVertices;
                    for (int vi = 0; vi < n; vi++)
                    {
                        var vpt = pline.GetPoint2dAt(vi);
                        verticesList.Add((vpt.X, vpt.Y));
                    }
                    tr.Commit();
                }

                // An area needs three points; fewer ends the command before any unit prompt.
                if (verticesList.Count < 3) { ed.WriteMessage("\nPolyline must have at least 3 vertices."); return; }

                // -------------------------------------------------------
                // Step 2: metersPerUnit — ft/m keyword or custom m/DU (LEAFUNITS pattern)
                // -------------------------------------------------------
                bool defaultFeet = false;
                // Any failure reading drawing properties is swallowed and the unit prompt defaults
                // to non-feet.
                try { defaultFeet = new DrawingProperties().Default.DrawingUnitIsFeet; } catch { }
                if (!TerrainUnitsPrompt.TryPromptMetersPerDrawingUnit(ed, out double metersPerUnit, defaultFeet))
                    return;
                // The label follows the scale: 0.3048 m per unit shows "ft", 1.0 shows "m", and
                // any other scale gets whichever side of 0.5 it falls on.
                string xLabel = metersPerUnit < 0.5 ? "ft" : "m";

                // -------------------------------------------------------
                // Step 3: tracker spacing — default pitch from LEAFSPACING
                // -------------------------------------------------------
                double defPitchM = 6.0;
                try
                {
                    var dp = new DrawingProperties();
                    if (dp.Default.LeafSpacingMinPitchM > 0) defPitchM = (double)dp.Default.LeafSpacingMinPitchM;
                }
                catch { }
                // The metre default is offered in drawing units, rounded to one decimal; for
                // example 6.0 m at 0.3048 m/DU gives 19.685, shown as 19.7.
                double defaultPitchDU = Math.Round(defPitchM / metersPerUnit, 1);
                // The hint compares against the hard default, so a stored pitch of exactly 6.0 m
                // shows no hint.
                string pitchHint = defPitchM != 6.0 ? " [from LEAFSPACING]" : "";
                PromptDoubleOptions pdo = TerrainPrompt.Double(
                    $"\nRow-to-row pitch (centre to centre, {xLabel})" + pitchHint + ": ",
                    defaultPitchDU);
                double? pitchRead = TerrainPrompt.Read(ed, pdo);
                if (!pitchRead.HasValue) return;
                // Converted back to metres; accepting the rounded default 19.7 ft gives 6.00456 m,
                // not exactly 6.0.
                double pitchMeters = pitchRead.Value * metersPerUnit;

                // Module dimensions — prefer stored LEAFMODULE
                TrackerModuleSpec module = PromptOrUseStoredModule(ed, metersPerUnit);
                // Null means the module prompts were cancelled.
                if (module == null) return;
                // Axis azimuth: 0=N-S, 90=E-W
                PromptDoubleOptions azOpts = TerrainPrompt.Double(
                    $"\nTracker axis azimuth (0=N-S, 90=E-W): ",
                    0.0, allowNegative: true);
                double? azRead = TerrainPrompt.Read(ed, azOpts);
                if (!azRead.HasValue) return;
                // Negative azimuths are accepted and passed on unchanged; no normalisation to
                // 0–360 happens here.
                double axisAzimuthDeg = azRead.Value;

                // GCR = cross-axis module dimension / pitch
                double gcr = TrackerRowGenerator.ComputeGcr(module.CrossAxisM, pitchMeters);
                // The P1 format prints the GCR fraction as a percentage with one decimal; 2.1 m
                // across over a 6.0 m pitch gives 0.35, printed as 35.0%.
                ed.WriteMessage($"\nGenerating tracker layout " +
                                $"(pitch={pitchMeters:F1} m, GCR={gcr:P1})…");

                // -------------------------------------------------------
                // Step 4: optional terrain
                // -------------------------------------------------------
                TerrainSlopeQuery terrainQuery = TryReadTerrain(db, metersPerUnit);
                // A null query means no usable LEAFTOPO grid, and the generator then receives
                // null.
                if (terrainQuery != null)
                    ed.WriteMessage("\nTerrain slope data found - applying variable row pitch.");

                // -------------------------------------------------------
                // Step 5: generate rows
                // -------------------------------------------------------
                var rows = TrackerRowGenerator.Generate(
                    verticesList, pitchMeters, module, metersPerUnit,
                    axisAzimuthDeg, terrainQuery);

                // An empty list ends the command before anything is drawn or counted.
                if (rows.Count == 0)
                {
                    ed.WriteMessage("\nNo tracker rows fit within the boundary at this pitch.");
                    return;
                }

                // -------------------------------------------------------
                // Step 6: draw geometry
                // -------------------------------------------------------
                TrackerDrawer.DrawRows(db, rows, module, metersPerUnit, axisAzimuthDeg, pitchMeters, "LEAFTRACK");

                // -------------------------------------------------------
                // Step 7: BOM and diagnostics
                // -------------------------------------------------------
                var bom = TrackerBomCalculator.Compute(rows, module, 5.0);
                // Counts come from the BOM result, while the GCR is the value computed before
                // generation.
                ed.WriteMessage($"\nLEAFTRACK complete - {bom.TotalRows} tracker rows, " +
                                $"{bom.TotalModules} module slots, GCR = {gcr:P1}.");
                ed.WriteMessage($"\n  Tube: {bom.TotalTubeLengthM:F1} m  |  Piles (est.): {bom.TotalPiles}" +
                                $"  |  Drives: {bom.TotalDriveUnits}");
                // The DC capacity line is printed only for a positive total.
                if (bom.TotalDcCapacityKwp > 0.0)
                    ed.WriteMessage($"\n  DC capacity: {bom.TotalDcCapacityKwp:F1} kWp");
                // Success telemetry carries the row and module counts as strings.
                Telemetry.TrackEvent("LEAFTRACK",
                    new Dictionary<string, string> { { "command_status", "Succeeded" }, { "count_rows", bom.TotalRows.ToString() }, { "count_modules", bom.TotalModules.ToString() } });
            }
            catch (Exception ex)
            {
                // Any exception from prompting, generation, drawing or BOM ends here; only its
                // message is shown and a Failed event is recorded.
                ed.WriteMessage($"\nLEAFTRACK error: {ex.Message}");
                Telemetry.TrackEvent("LEAFTRACK",
                    new Dictionary<string, string> { { "command_status", "Failed" } });
            }
        }

        // ----------------------------------------------------------------
        // Helpers
        // ----------------------------------------------------------------

        /// <summary>
        /// Prompts Y/N when stored module dims exist; otherwise delegates to PromptModuleDims.
        /// </summary>
        internal static TrackerModuleSpec PromptOrUseStoredModule(Editor ed, double metersPerUnit)
        {
            // A fresh DrawingProperties is created per call; its Default section supplies both the
            // active module and the stored cross-axis value checked below.
            var dp = new DrawingProperties();
            TrackerModuleSpec stored = ModuleCommand.GetActiveModule(dp.Default);
            // Stored dimensions count as present only when the stored cross-axis value is
            // positive; otherwise the user goes straight to manual entry.
            if (dp.Default.TrackerModuleCrossAxisM > 0.0)
            {
                ed.WriteMessage($"\nStored module: {stored.CrossAxisM:F3} m × {stored.AlongAxisM:F3} m " +
                                $"(cross × along). Set via LEAFMODULE.");
                PromptKeywordOptions yn = new PromptKeywordOptions("\nUse stored module dimensions? [Yes/No] <Yes>: ");
                yn.Keywords.Add("Yes");
                yn.Keywords.Add("No");
                // AllowNone lets a bare Enter pick the default Yes.
                yn.AllowNone = true;
                PromptResult ynr = ed.GetKeywords(yn);
                // Cancel returns null, which LeafTrackCommand treats as abort.
                if (ynr.Status == PromptStatus.Cancel) return null;
                // Enter or Yes reuses the stored module; No falls through to manual entry.
                if (ynr.Status == PromptStatus.None ||
                    ynr.StringResult.Equals("Yes", StringComparison.OrdinalIgnoreCase))
                    return stored;
            }
            return PromptModuleDims(ed, metersPerUnit);
        }

        /// <summary>
        /// Reads LEAFTOPO grid from NOD if present; returns null when absent.
        /// </summary>
        internal static TerrainSlopeQuery TryReadTerrain(Database db, double metersPerUnit)
        {
            // Any exception, such as an xrecord value that cannot be converted, yields null, so
            // terrain stays optional.
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                    // Each missing level (NOD key, grid entry, xrecord data) commits the read-only
                    // transaction and returns null.
                    if (nod == null || !nod.Contains("LEAFTOPO")) { tr.Commit(); return null; }
                    DBDictionary topoParent = tr.GetObject(nod.GetAt("LEAFTOPO"), OpenMode.ForRead) as DBDictionary;
                    if (topoParent == null || !topoParent.Contains("grid")) { tr.Commit(); return null; }
                    Xrecord xr = tr.GetObject(topoParent.GetAt("grid"), OpenMode.ForRead) as Xrecord;
                    TypedValue[] data = xr?.Data?.AsArray();
                    if (data == null || data.Length < 4) { tr.Commit(); return null; }

                    // Only header entries 2 and 3 are read, as column and row counts; entries 0
                    // and 1 are not used here.
                    int cols = Convert.ToInt32(data[2].Value);
                    int rows = Convert.ToInt32(data[3].Value);
                    // Expected layout: 4 header values, cols × rows elevations, then minX and
                    // minY. For 3 columns and 2 rows that is 4 + 6 + 2 = 12 values: elevations at
                    // 4–9, minX at 10, minY at 11. Longer arrays pass and the extra values are
                    // ignored.
                    int minArrayLen = 4 + cols * rows + 2;
                    if (data.Length < minArrayLen) { tr.Commit(); return null; }

                    double[] elevs = new double[cols * rows];
                    for (int i = 0; i < cols * rows; i++)
                        elevs[i] = Convert.ToDouble(data[4 + i].Value);
                    double minX = Convert.ToDouble(data[4 + cols * rows].Value);
                    double minY = Convert.ToDouble(data[4 + cols * rows + 1].Value);
                    tr.Commit();
                    // Only the lower-left origin is passed; this query gets no maximum extent.
                    return new TerrainSlopeQuery(elevs, cols, rows, minX, minY, metersPerUnit);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads a topo grid from the sub-dictionary named by <paramref name="dictKey"/>
        /// (default "LEAFTOPO") and constructs a <see cref="TerrainGridInterpolator"/>.
        /// Supports grid records with and without the six trailing provenance values.
        /// Null on any structural mismatch so callers degrade gracefully.
        /// </summary>
        internal static TerrainGridInterpolator TryReadTerrainInterpolator(
            Database db, double metersPerUnit, string dictKey = null)
        {
            // dictKey=null or blank falls back to "LEAFTOPO".
            dictKey = string.IsNullOrWhiteSpace(dictKey) ? "LEAFTOPO" : dictKey;
            // Same NOD lookup as TryReadTerrain but under the given key, and any exception returns
            // null.
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                    if (nod == null || !nod.Contains(dictKey)) { tr.Commit(); return null; }
                    var topoParent = tr.GetObject(nod.GetAt(dictKey), OpenMode.ForRead) as DBDictionary;
                    if (topoParent == null || !topoParent.Contains("grid")) { tr.Commit(); return null; }
                    var xr = tr.GetObject(topoParent.GetAt("grid"), OpenMode.ForRead) as Xrecord;
                    var data = xr?.Data?.AsArray();
                    if (data == null || data.Length < 4) { tr.Commit(); return null; }

                    int cols = Convert.ToInt32(data[2].Value);
                    int rows = Convert.ToInt32(data[3].Value);
                    // Here minArrayLen is the index just past the elevations, and four bounds
                    // values must follow. For 3 × 2: elevations at 4–9, minX/minY/maxX/maxY at
                    // 10–13, so at least 14 values.
                    int minArrayLen = 4 + cols * rows;
                    if (data.Length < minArrayLen + 4) { tr.Commit(); return null; }

                    var grid = new double[cols * rows];
                    for (int i = 0; i < cols * rows; i++)
                        grid[i] = Convert.ToDouble(data[4 + i].Value);

                    double minX = Convert.ToDouble(data[minArrayLen].Value);
                    double minY = Convert.ToDouble(data[minArrayLen + 1].Value);
                    double maxX = Convert.ToDouble(data[minArrayLen + 2].Value);
                    double maxY = Convert.ToDouble(data[minArrayLen + 3].Value);

                    // Provenance values are optional; older xrecords end at minArrayLen+4.
                    int provenanceOffset = minArrayLen + 4;
                    // Provenance is used only when all six values are present, at 14–19 in the 3 ×
                    // 2 example; a tail of one to five extra values is ignored and the shorter
                    // constructor is used.
                    bool hasProvenance = data.Length >= provenanceOffset + 6;
                    tr.Commit();

                    if (hasProvenance)
                        return new TerrainGridInterpolator(
                            grid, cols, rows, minX, minY, maxX, maxY, metersPerUnit,
                            Convert.ToDouble(data[provenanceOffset].Value),
                            Convert.ToDouble(data[provenanceOffset + 1].Value),
                            Convert.ToDouble(data[provenanceOffset + 2].Value),
                            Convert.ToDouble(data[provenanceOffset + 3].Value),
                            Convert.ToDouble(data[provenanceOffset + 4].Value),
                            Convert.ToDouble(data[provenanceOffset + 5].Value));
                    return new TerrainGridInterpolator(
                        grid, cols, rows, minX, minY, maxX, maxY, metersPerUnit);
                }
            }
            catch { return null; }
        }

        /// <summary>Prompts for module spec using metersPerUnit keyword units.</summary>
        internal static TrackerModuleSpec PromptModuleDims(Editor ed, double metersPerUnit)
        {
            string unitLabel = metersPerUnit < 0.5 ? "ft" : "m";
            // Defaults of 1.0 m along and 2.1 m across are converted to drawing units at two
            // decimals; at 0.3048 m/DU they become 3.28 and 6.89, while the hint text rounds to
            // one decimal (3.3, 6.9).
            double defAlongDU = Math.Round(1.0 / metersPerUnit, 2);
            PromptDoubleOptions alongOpts = TerrainPrompt.Double(
                $"\nModule dim along tracker axis ({unitLabel}) [portrait: short edge, ~{Math.Round(1.0/metersPerUnit, 1)}]: ",
                defAlongDU);
            double? alongD = TerrainPrompt.Read(ed, alongOpts);
            // Cancelling either prompt returns null, which the caller treats as abort.
            if (!alongD.HasValue) return null;
            double along = alongD.Value;

            double defCrossDU = Math.Round(2.1 / metersPerUnit, 2);
            PromptDoubleOptions crossOpts = TerrainPrompt.Double(
                $"\nModule dim across tracker axis ({unitLabel}) [portrait: long edge, ~{Math.Round(2.1/metersPerUnit, 1)}]: ",
                defCrossDU);
            double? crossD = TerrainPrompt.Read(ed, crossOpts);
            if (!crossD.HasValue) return null;
            double cross = crossD.Value;

            // Entered values are converted to metres; every other property, including PmaxW, keeps
            // the TrackerModuleSpec default.
            return new TrackerModuleSpec
            {
                AlongAxisM  = along * metersPerUnit,
                CrossAxisM  = cross  * metersPerUnit,
                GapM        = 0.020,    // fixed default gap between modules along axis
            };
        }
    }
}
