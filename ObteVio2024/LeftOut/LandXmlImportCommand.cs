/*
 * Imports a LandXML surface file as stored terrain and a 3D mesh. It reads the file, parses points
 * with easting and northing swapped, and asks for elevation units and drawing units. It can clip
 * the points to a polyline's bounding box, then resamples them onto a regular grid of the chosen
 * size. The grid is written as terrain data in one transaction and committed. A second transaction
 * then draws one Face per grid cell, colored by slope class. If drawing fails, the stored terrain
 * has already been committed. Telemetry records success or failure, but not cancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;

using Test1.Telemetry;

namespace ObteVio
{
    /// <summary>
    /// LEAFIMPORTLANDXML — import a LandXML terrain surface, resample it
    /// to a regular grid, store it as LEAFTOPO terrain data, and draw a 3D face mesh.
    ///
    /// Points are parsed with easting and northing swapped to internal X/Y.
    ///
    /// After import, run LEAFTRACK, LEAFGRADE, or LEAFHEATMAP directly.
    /// </summary>
    public class LandXmlImportCommand
    {
        /// <summary>
        /// This is the default cell count for the longer axis. The prompt accepts values from 2 to
        /// 200.
        /// </summary>
        private const int DefaultTargetCells = 30;
        /// <summary>
        /// All generated faces go on this layer, and EnsureLayer creates it before any face
        /// references it.
        /// </summary>
        private const string TerrainLayer    = "LEAF-TERRAIN";

        [CommandMethod("LEAFIMPORTLANDXML")]
        public void LeafImportLandXmlCommand()
        {
            Document      doc = Application.DocumentManager.MdiActiveDocument;
            Database      db  = doc.Database;
            Editor        ed  = doc.Editor;

            using (Telemetry.BeginCommandScope("LEAFIMPORTLANDXML"))
            {
                try
                {
                    PromptStringOptions psFile = new PromptStringOptions(
                        "\nLandXML file path (.xml): ") { AllowSpaces = true };
                    PromptResult resFile = ed.GetString(psFile);
                    // Any status other than OK ends the command, so pressing Enter with no path
                    // cancels too.
                    if (resFile.Status != PromptStatus.OK) return;

                    string inPath = resFile.StringResult.Trim();
                    // When the path starts with a quote, both the first and last characters are
                    // dropped, so "\"C:\a b.xml\"" becomes C:\a b.xml.
                    if (inPath.Length > 1 && inPath[0] == '"')
                        inPath = inPath.Substring(1, inPath.Length - 2);

                    if (!File.Exists(inPath))
                    {
                        ed.WriteMessage($"\nFile not found: {inPath}");
                        return;
                    }

                    ed.WriteMessage("\nParsing LandXML...");
                    string xml;
                    // Only IOException is reported here. Other failures, such as access denial,
                    // fall to the outer catch and are tracked as Failed.
                    try { xml = File.ReadAllText(inPath, Encoding.UTF8); }
                    catch (IOException e) { ed.WriteMessage("\nRead error: " + e.Message); return; }

                    List<LandXmlImporter.TerrainPoint> pts;
                    // Malformed XML is reported separately and sends no telemetry event.
                    try { pts = LandXmlImporter.ParsePoints(xml, swapEastNorth: true); }
                    catch (System.Xml.XmlException e) { ed.WriteMessage("\nXML error: " + e.Message); return; }

                    // Fewer than three points leave nothing for the grid resample, so the import
                    // stops here.
                    if (pts.Count < 3)
                    {
                        ed.WriteMessage($"\nOnly {pts.Count} points found - need >= 3.");
                        return;
                    }
                    ed.WriteMessage($"\nParsed {pts.Count} terrain points.");

                    // -- Vertical units ------------------------------------
                    PromptKeywordOptions pkVert = new PromptKeywordOptions(
                        "\nElevation units [Meters/Feet] <Meters>: ");
                    pkVert.Keywords.Add("Meters");
                    pkVert.Keywords.Add("Feet");
                    pkVert.AllowNone = true;
                    PromptResult resVert = ed.GetKeywords(pkVert);
                    if (resVert.Status == PromptStatus.Cancel) return;

                    // Enter (status None) or Meters gives a factor of 1.0. Feet gives 0.3048, so a
                    // 100 ft source value is stored as 30.48 m.
                    double zScale = (resVert.Status == PromptStatus.OK &&
                        resVert.StringResult.Equals("Feet",
                            StringComparison.OrdinalIgnoreCase))
                        ? 0.3048 : 1.0;

                    // -- Horizontal drawing units --------------------------
                    if (!TerrainUnitsPrompt.TryPromptMetersPerDrawingUnit(ed, out double mpu, false))
                        return;
                    // The feet flag is derived from the factor, so 0.3048 marks feet and 1.0 marks
                    // meters. Failures saving the setting are ignored and the import continues.
                    bool isFeet = mpu < 0.5;
                    try { new DrawingProperties { Default = { DrawingUnitIsFeet = isFeet } }.Save(); }
                    catch { }

                    // -- Optional boundary polyline clip -------------------
                    PromptEntityOptions peoClip = new PromptEntityOptions(
                        "\nBoundary polyline to clip (Enter = all points): ");
                    peoClip.SetRejectMessage("\nSelect an LWPolyline.");
                    peoClip.AddAllowedClass(typeof(Polyline), false);
                    peoClip.AllowNone = true;
                    PromptEntityResult perClip = ed.GetEntity(peoClip);
                    // Cancel aborts, while Enter (None) skips clipping and keeps every parsed
                    // point.
                    if (perClip.Status == PromptStatus.Cancel) return;

                    if (perClip.Status == PromptStatus.OK)
                    {
                        double cx1, cx2, cy1, cy2;
                        using (Transaction tr = db.TransactionManager.StartTransaction())
                        {
                            Polyline pl = tr.GetObject(perClip.ObjectId,
                                OpenMode.ForRead) as Polyline;
                            // The clip uses the polyline's axis-aligned extents, so points inside
                            // that rectangle but outside the outline are still kept.
                            Extents3d ext = pl.GeometricExtents;
                            cx1 = ext.MinPoint.X; cx2 = ext.MaxPoint.X;
                            cy1 = ext.MinPoint.Y; cy2 = ext.MaxPoint.Y;
                            tr.Commit();
                        }
                        int before = pts.Count;
                        // Bounds are inclusive, so points exactly on the rectangle edge survive.
                        pts = pts.FindAll(p => p.X >= cx1 && p.X <= cx2 && p.Y >= cy1 && p.Y <= cy2);
                        ed.WriteMessage($"\nClipped: {pts.Count} of {before} points retained.");
                        if (pts.Count < 3)
                        {
                            ed.WriteMessage("\nToo few points in boundary.");
                            return;
                        }
                    }

                    // -- Grid cell count -----------------------------------
                    PromptIntegerOptions pioCells = new PromptIntegerOptions(
                        $"\nGrid cells (longer axis) <{DefaultTargetCells}>: ")
                    {
                        DefaultValue = DefaultTargetCells,
                        AllowNone    = true,
                        LowerLimit   = 2,
                        UpperLimit   = 200
                    };
                    PromptIntegerResult pirCells = ed.GetInteger(pioCells);
                    if (pirCells.Status == PromptStatus.Cancel) return;
                    // None means Enter was pressed, so the default is used; otherwise the entered
                    // value is already limited to 2..200.
                    int targetCells = pirCells.Status == PromptStatus.None
                        ? DefaultTargetCells : pirCells.Value;

                    ed.WriteMessage($"\nResampling {pts.Count} points to ~{targetCells}-cell grid...");
                    LandXmlImporter.ResampledGrid rg;
                    // An ArgumentException from resampling is shown and ends the command without a
                    // telemetry event.
                    try { rg = LandXmlImporter.ResampleToGrid(pts, targetCells); }
                    catch (ArgumentException e) { ed.WriteMessage("\nResample error: " + e.Message); return; }
                    ed.WriteMessage($"\nGrid: {rg.Rows} rows x {rg.Cols} cols.");

                    // -- Persist to LEAFTOPO XRecord --
                    double cellX = rg.Cols > 1 ? (rg.DrawingXMax - rg.DrawingXMin) / (rg.Cols - 1) : 0;
                    // Spacing spans the extents over Rows - 1 intervals, e.g. Y from 0 to 300 over
                    // 31 rows gives 10 units. A single row gives 0.
                    double cellY = rg.Rows > 1 ? (rg.DrawingYMax - rg.DrawingYMin) / (rg.Rows - 1) : 0;

                    // Points are added row by row, X varying fastest, which matches the r * Cols +
                    // c layout of Elevations.
                    List<ElevationPoint> elevPts = new List<ElevationPoint>(rg.Rows * rg.Cols);
                    for (int r = 0; r < rg.Rows; r++)
                    {
                        for (int c = 0; c < rg.Cols; c++)
                        {
                            // Drawing Y goes into Lat and drawing X into Lon. Elevation is scaled
                            // to meters with zScale.
                            elevPts.Add(new ElevationPoint
                            {
                                Lat           = rg.DrawingYMin + r * cellY,
                                Lon           = rg.DrawingXMin + c * cellX,
                                ElevationMeters = rg.Elevations[r * rg.Cols + c] * zScale
                            });
                        }
                    }

                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // South and west edges are passed as 0.0, and the actual placement comes
                        // from the explicit drawing extents.
                        TerrainCommand.PersistElevationGrid(
                            tr, db, elevPts, rg.Rows, rg.Cols,
                            southEdgeMeters: 0.0, westEdgeMeters: 0.0,
                            drawingXMin: rg.DrawingXMin, drawingXMax: rg.DrawingXMax,
                            drawingYMin: rg.DrawingYMin, drawingYMax: rg.DrawingYMax);
                        // This commit stores the terrain before any mesh is drawn, so later
                        // commands can read it even if meshing fails.
                        tr.Commit();
                    }

                    // -- Draw 3D face mesh --
                    ed.WriteMessage("\nDrawing terrain mesh...");
                    int faceCount = 0;
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // Faces go into the current space, whether that is model space or a
                        // paper-space layout.
                        BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                            db.CurrentSpaceId, OpenMode.ForWrite);
                        EnsureLayer(tr, db, TerrainLayer, colorIndex: 8);

                        for (int r = 0; r < rg.Rows - 1; r++)
                        {
                            for (int c = 0; c < rg.Cols - 1; c++)
                            {
                                double x0   = rg.DrawingXMin + c       * cellX;
                                double x1   = rg.DrawingXMin + (c + 1) * cellX;
                                double y0   = rg.DrawingYMin + r       * cellY;
                                double y1   = rg.DrawingYMin + (r + 1) * cellY;

                                // These are the four cell corners in row-major order. With Cols =
                                // 31, r = 2 and c = 3, they read indices 65, 66, 97 and 96.
                                double zm00 = rg.Elevations[(r)     * rg.Cols + c]     * zScale;
                                double zm01 = rg.Elevations[(r)     * rg.Cols + (c+1)] * zScale;
                                double zm11 = rg.Elevations[(r+1) * rg.Cols + (c+1)]   * zScale;
                                double zm10 = rg.Elevations[(r+1) * rg.Cols + c]       * zScale;

                                // Cell slope in percent (maximum of four edges)
                                double sl = Math.Max(Math.Max(
                                    EdgeSlope(x0, y0, zm00, x1, y0, zm01, mpu),
                                    EdgeSlope(x1, y0, zm01, x1, y1, zm11, mpu)),
                                    Math.Max(
                                    EdgeSlope(x1, y1, zm11, x0, y1, zm10, mpu),
                                    EdgeSlope(x0, y1, zm10, x0, y0, zm00, mpu)));

                                // Corner Z values are in meters and are divided by mpu to get
                                // drawing units. For example, 10 m with mpu 0.3048 becomes about
                                // 32.81 units. The four true flags make every edge visible.
                                Face face = new Face(
                                    new Point3d(x0, y0, zm00 / mpu),
                                    new Point3d(x1, y0, zm01 / mpu),
                                    new Point3d(x1, y1, zm11 / mpu),
                                    new Point3d(x0, y1, zm10 / mpu),
                                    true, true, true, true);
                                // The steepest of the four edges sets the cell's class.
                                // ClassifySlope buckets that percentage, and BucketColor picks the
                                // face color.
                                face.Color = TerrainColors.BucketColor(
                                    TerrainMeshBuilder.ClassifySlope(sl));
                                face.Layer = TerrainLayer;
                                ms.AppendEntity(face);
                                // A new entity must be both appended to the block and registered
                                // with the transaction, or the commit will not persist it.
                                tr.AddNewlyCreatedDBObject(face, true);
                                faceCount++;
                            }
                        }
                        tr.Commit();
                    }

                    ed.WriteMessage(
                        $"\nLEAFIMPORTLANDXML complete: {pts.Count} source pts, " +
                        $"{rg.Rows}×{rg.Cols} grid, {faceCount} mesh faces.");
                    ed.WriteMessage(
                        "\nTerrain stored as LEAFTOPO - run LEAFTRACK, LEAFGRADE, LEAFHEATMAP.");

                    Telemetry.TrackEvent("LEAFIMPORTLANDXML",
                        new Dictionary<string, string>
                        {
                            ["command_status"]     = "Succeeded",
                            ["count_source_points"] = pts.Count.ToString(),
                            ["count_mesh_faces"]   = faceCount.ToString()
                        });
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage("\nLEAFIMPORTLANDXML error: " + ex.Message);
                    Telemetry.TrackEvent("LEAFIMPORTLANDXML",
                        new Dictionary<string, string> { ["command_status"] = "Failed" });
                }
            }
        }

        /// <summary>
        /// The layer table is opened for read and upgraded only when the layer is missing. An
        /// existing layer keeps its current color.
        /// </summary>
        private static void EnsureLayer(Transaction tr, Database db, string name, short colorIndex)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!lt.Has(name))
            {
                lt.UpgradeOpen();
                LayerTableRecord ltr = new LayerTableRecord
                {
                    Name  = name,
                    Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                                Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex)
                };
                lt.Add(ltr);
                tr.AddNewlyCreatedDBObject(ltr, true);
            }
        }

        /// <summary>
        /// Returns the absolute grade in percent between two points. Drawing-unit X/Y are scaled by
        /// mpu to meters, and the Z values are already in meters. For example, a 10-unit edge at
        /// mpu 1 rising 0.5 m gives 5 %.
        /// </summary>
        private static double EdgeSlope(double x1, double y1, double z1m,
            double x2, double y2, double z2m, double mpu)
        {
            double dx = (x2 - x1) * mpu;
            double dy = (y2 - y1) * mpu;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length edge, which happens when cell spacing is 0 for a single-row or
            // single-column grid, returns 0 instead of dividing by zero.
            if (len < 1e-9) return 0.0;
            return Math.Abs(z2m - z1m) / len * 100.0;
        }
    }
}
