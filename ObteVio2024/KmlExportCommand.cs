/*
 * Exports a drawing's site boundary and tracker-row footprints to a KML file, and a demo command
 * writes fixed sample polygons the same way. LEAFKMLEXPORT asks for a drawing-unit scale and a
 * boundary polyline, then reads the geographic anchor stored under the LEAFTOPO entry of the
 * named-objects dictionary. It then gathers footprints from model space and asks for an output
 * path. Each polygon is converted to local meters by multiplying drawing coordinates by the scale,
 * and goes, with its label, to KmlBoundaryExporter.WriteKmlFromProjected along with the anchor
 * latitude and longitude. The anchor must already exist, so LEAFTOPO has to run on the drawing
 * first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    public class KmlExportCommand
    {
        [CommandMethod("LEAFKMLEXPORT")]
        public void LeafKmlExportCommand()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            // The telemetry scope wraps the whole command. Cancellations and missing-anchor exits
            // return inside it without tracking either a success or a failure event.
            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFKMLEXPORT"))
            {
                try
                {
                    double metersPerUnit = PromptUnits(ed);
                    // A NaN scale means no scale was chosen, and the command ends before anything
                    // is picked, read or written.
                    if (double.IsNaN(metersPerUnit)) return;

                    PromptEntityOptions opts = new PromptEntityOptions(
                        "\nPick site-boundary polyline: ");
                    opts.SetRejectMessage("\nMust be a polyline.");
                    // Passing false lets classes derived from Polyline through as well as Polyline
                    // itself.
                    opts.AddAllowedClass(typeof(Polyline), false);
                    PromptEntityResult res = ed.GetEntity(opts);
                    if (res.Status != PromptStatus.OK) return;

                    // The anchor is checked before the main transaction opens, so a drawing
                    // without one stops before any geometry is collected.
                    if (!TryReadLeafTopoCenter(db, out double centerLat, out double centerLon))
                    {
                        ed.WriteMessage("\nNo LEAFTOPO anchor found. Run LEAFTOPO first to set centerLat / centerLon.");
                        return;
                    }

                    ed.WriteMessage($"\nAnchor: lat {centerLat:F6}°, lon {centerLon:F6}°.");

                    // Labels reach the KML in list order: the boundary first, then tracker rows in
                    // model-space iteration order.
                    List<(string Label, IReadOnlyList<KmlProjectedPoint> V)> polys =
                        new List<(string, IReadOnlyList<KmlProjectedPoint>)>();

                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        Polyline? sitePl = tr.GetObject(res.ObjectId, OpenMode.ForRead) as Polyline;
                        if (sitePl == null)
                        {
                            ed.WriteMessage("\nSelected entity is not a polyline.");
                            // Committing here only ends the read-only transaction before the early
                            // return.
                            tr.Commit();
                            return;
                        }
                        polys.Add(("Site Boundary", ExtractVertices(sitePl, metersPerUnit)));

                        ObjectId ms = SymbolUtilityServices.GetBlockModelSpaceId(db);
                        BlockTableRecord btr = (BlockTableRecord)tr.GetObject(ms, OpenMode.ForRead);
                        int perimeterIndex = 0;
                        // Every model-space entity is offered to TrackerRowReader, and entities it
                        // rejects are skipped without affecting the numbering.
                        foreach (ObjectId trackerId in btr)
                        {
                            Entity? trackerEnt = tr.GetObject(trackerId, OpenMode.ForRead) as Entity;
                            if (!TrackerRowReader.TryReadTrackerEntity(
                                    trackerEnt, tr, metersPerUnit, out TrackerRowReader.TrackerEntityGeometry g))
                            {
                                continue;
                            }
                            // The counter goes up only for accepted entities, so labels run 1, 2,
                            // 3 with no gaps even when unrelated entities sit between rows.
                            perimeterIndex++;
                            string label = $"Tracker Row {perimeterIndex}";
                            // Footprint points are scaled by metersPerUnit in the same way as the
                            // boundary vertices.
                            polys.Add((label, ExtractVertices(g.Footprint, metersPerUnit)));
                        }
                        tr.Commit();
                        ed.WriteMessage($"\nFound {perimeterIndex} tracker row(s) on LEAF-TRACKERS.");
                    }

                    // Output path prompt
                    string dwgPath = db.Filename;
                    // An unsaved drawing has an empty Filename, so the default becomes
                    // site_site.kml in My Documents. A drawing saved as D:\proj\Plant.dwg defaults
                    // to D:\proj\Plant_site.kml.
                    string defaultFn = string.IsNullOrWhiteSpace(dwgPath)
                        ? "site"
                        : Path.GetFileNameWithoutExtension(dwgPath);
                    string defaultPath = Path.Combine(
                        string.IsNullOrWhiteSpace(dwgPath) ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) : Path.GetDirectoryName(dwgPath)!,
                        defaultFn + "_site.kml");

                    PromptStringOptions pso = new PromptStringOptions($"\nOutput KML file path <{defaultPath}>: ")
                    {
                        AllowSpaces = true,
                        DefaultValue = defaultPath,
                    };
                    PromptResult pr = ed.GetString(pso);
                    // Only Cancel aborts. Any other status falls through, and an empty or blank
                    // answer takes the default path.
                    if (pr.Status == PromptStatus.Cancel) return;
                    string outPath = string.IsNullOrWhiteSpace(pr.StringResult) ? defaultPath : pr.StringResult.Trim();
                    // The check ignores case, so out.KML is kept as is, while out becomes out.kml
                    // and out.txt becomes out.txt.kml.
                    if (!outPath.EndsWith(".kml", StringComparison.OrdinalIgnoreCase))
                    {
                        outPath = outPath + ".kml";
                    }

                    string docName = string.IsNullOrWhiteSpace(defaultFn) ? "Leaf Site" : defaultFn;
                    // The polygons are in local meters relative to the anchor, which is why the
                    // anchor latitude and longitude go with them.
                    string kmlText = KmlBoundaryExporter.WriteKmlFromProjected(polys, centerLat, centerLon, docName);
                    // WriteAllText replaces any existing file at the chosen path.
                    File.WriteAllText(outPath, kmlText);

                    ed.WriteMessage($"\nLEAFKMLEXPORT complete - wrote {polys.Count} polygon(s) to:\n  {outPath}");
                    // This is reached only after the file is written, so a success event means the
                    // KML exists on disk.
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFKMLEXPORT", new Dictionary<string, string>
                    {
                        ["command_status"] = "Succeeded",
                        ["count_polygons"] = polys.Count.ToString(),
                    });
                }
                catch (System.Exception ex)
                {
                    // Any exception, including I/O failures on the chosen path, is shown on the
                    // command line and tracked as a failed run rather than propagating to AutoCAD.
                    ed.WriteMessage("\nLEAFKMLEXPORT error: " + ex.Message);
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFKMLEXPORT", new Dictionary<string, string>
                    {
                        ["command_status"] = "Failed",
                    });
                }
            }
        }

        /// <summary>
        /// The result is the meters-per-drawing-unit factor, and the caller treats NaN as an abort.
        /// </summary>
        private static double PromptUnits(Editor ed) => TerrainUnitsPrompt.PromptMetersPerDrawingUnit(ed, false);

        // Extract the polyline's vertices as local meters.
        private static List<KmlProjectedPoint> ExtractVertices(Polyline pl, double metersPerUnit)
        {
            // Only vertex positions are read, not bulges or elevation, so an arc segment adds just
            // its two endpoints and the closing edge adds no extra vertex. With 0.3048 m per unit,
            // vertex (10, 20) becomes (3.048, 6.096).
            List<KmlProjectedPoint> pts = new List<KmlProjectedPoint>(pl.NumberOfVertices);
            int n = pl.NumberOfVertices;
            for (int i = 0; i < n; i++)
            {
                Point2d v = pl.GetPoint2dAt(i);
                pts.Add(new KmlProjectedPoint(v.X * metersPerUnit, v.Y * metersPerUnit));
            }
            return pts;
        }

        /// <summary>
        /// This applies the same scaling as the polyline overload to footprints already given as a
        /// point list, and an empty list gives an empty result.
        /// </summary>
        private static List<KmlProjectedPoint> ExtractVertices(IReadOnlyList<Point2d> points, double metersPerUnit)
        {
            List<KmlProjectedPoint> pts = new List<KmlProjectedPoint>(points.Count);
            foreach (Point2d v in points)
            {
                pts.Add(new KmlProjectedPoint(v.X * metersPerUnit, v.Y * metersPerUnit));
            }
            return pts;
        }

        /// <summary>Reads the LEAFTOPO anchor centerLat / centerLon from the drawing's NOD.</summary>
        private static bool TryReadLeafTopoCenter(Database db, out double centerLat, out double centerLon)
        {
            // The values are zeroed first because out parameters must be assigned on every path.
            // Callers must rely on the bool, not on these zeros.
            centerLat = 0.0;
            centerLon = 0.0;
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary? nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                    // The expected layout is a NOD entry LEAFTOPO that is a dictionary holding an
                    // Xrecord named grid, whose first two values are latitude then longitude. Any
                    // missing link returns false.
                    if (nod == null || !nod.Contains("LEAFTOPO"))
                    {
                        tr.Commit();
                        return false;
                    }
                    DBDictionary? leafTopo = tr.GetObject(nod.GetAt("LEAFTOPO"), OpenMode.ForRead) as DBDictionary;
                    if (leafTopo == null || !leafTopo.Contains("grid"))
                    {
                        tr.Commit();
                        return false;
                    }
                    Xrecord? xr = tr.GetObject(leafTopo.GetAt("grid"), OpenMode.ForRead) as Xrecord;
                    TypedValue[]? values = xr?.Data?.AsArray();
                    // The values are already copied into the array, so the transaction can end
                    // before conversion.
                    tr.Commit();
                    if (values == null || values.Length < 2) return false;
                    centerLat = Convert.ToDouble(values[0].Value);
                    centerLon = Convert.ToDouble(values[1].Value);
                    return true;
                }
            }
            catch
            {
                // Any failure, from opening objects to conversion, is reported as a missing anchor
                // rather than as an error.
                return false;
            }
        }

        /// <summary>
        /// Smoke-test the KML export without DWG input. Synthesizes a small
        /// boundary + two tracker-row polygons in local meters, writes a small
        /// KML to %TEMP%, and prints the polygon count and path.
        /// </summary>
        [CommandMethod("LEAFKMLEXPORTDEMO")]
        public void LeafKmlExportDemoCommand()
        {
            // The demo needs no drawing content or prompts. Everything is built in memory and
            // written to a fixed temp file name that is replaced on each run.
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            try
            {
                // 100m × 100m site; 10m × 1m tracker rows; centered at Lat 40 Lon -105 (Boulder).
                List<KmlProjectedPoint> boundary = new List<KmlProjectedPoint>
                {
                    new KmlProjectedPoint(-50.0, -50.0),
                    new KmlProjectedPoint(50.0, -50.0),
                    new KmlProjectedPoint(50.0, 50.0),
                    new KmlProjectedPoint(-50.0, 50.0),
                };
                // Each row is 10 m along X by 1 m along Y, centered at y = 20 or y = -20, well
                // inside the ±50 m boundary.
                List<KmlProjectedPoint> tr1 = new List<KmlProjectedPoint>
                {
                    new KmlProjectedPoint(-5.0, 19.5),
                    new KmlProjectedPoint(5.0, 19.5),
                    new KmlProjectedPoint(5.0, 20.5),
                    new KmlProjectedPoint(-5.0, 20.5),
                };
                List<KmlProjectedPoint> tr2 = new List<KmlProjectedPoint>
                {
                    new KmlProjectedPoint(-5.0, -20.5),
                    new KmlProjectedPoint(5.0, -20.5),
                    new KmlProjectedPoint(5.0, -19.5),
                    new KmlProjectedPoint(-5.0, -19.5),
                };
                List<(string Label, IReadOnlyList<KmlProjectedPoint> V)> polys =
                    new List<(string, IReadOnlyList<KmlProjectedPoint>)>
                    {
                        ("Site Boundary", boundary),
                        ("Tracker Row 1", tr1),
                        ("Tracker Row 2", tr2),
                    };
                // The coordinates are already in meters, so no units factor applies, and the
                // anchor is fixed rather than read from a drawing.
                string kml = KmlBoundaryExporter.WriteKmlFromProjected(polys, 40.0, -105.0, "LEAFKMLEXPORTDEMO");

                string outPath = Path.Combine(Path.GetTempPath(), "leafkmlexport_demo.kml");
                File.WriteAllText(outPath, kml);
                ed.WriteMessage("\nLEAFKMLEXPORTDEMO - synthetic boundary + 2 tracker rows:");
                ed.WriteMessage($"\n  Anchor: lat {40.0:F4}°, lon {-105.0:F4}° (Boulder CO).");
                ed.WriteMessage($"\n  Wrote {polys.Count} polygon(s) to: {outPath}");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nLEAFKMLEXPORTDEMO error: " + ex.Message);
            }
        }
    }
}
