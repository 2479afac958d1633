/*
 * Implements two AutoCAD commands that write polygons to a KML file. LEAFKMLEXPORT gets a
 * metres-per-drawing-unit scale, a picked polyline, and a latitude/longitude anchor stored under
 * LEAFTOPO/grid in the drawing's named objects dictionary. It then collects the boundary and every
 * model-space entity that TrackerRowReader accepts, scaling their vertices to metres, and hands
 * the named list and the anchor to KmlBoundaryExporter.WriteKmlFromProjected before writing the
 * text to a path the user chooses. All geometry is read inside one transaction before the output
 * path is prompted. LEAFKMLEXPORTDEMO skips the drawing and writes fixed metre coordinates around
 * a fixed anchor to the temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Test1.Telemetry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio
{
    /// <summary>
    /// LEAFKMLEXPORT - exports a picked site-boundary polyline + every
    /// tracker row footprint as KML polygons. Coordinates are converted
    /// from AutoCAD drawing units -> planar metres -> WGS84 degrees
    /// anchored at the LEAFTOPO anchor.
    ///
    /// LEAFKMLEXPORT requires a LEAFTOPO anchor because the projection
    /// needs a reference origin.
    /// </summary>
    public class KmlExportCommand
    {
        /// <summary>
        /// The body runs inside a telemetry scope, and one catch at the bottom handles any
        /// exception from the prompts, the transaction or the file write. The success event is sent
        /// only after the file has been written.
        /// </summary>
        [CommandMethod("LEAFKMLEXPORT")]
        public void LeafKmlExportCommand()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;
            using (Telemetry.BeginCommandScope("LEAFKMLEXPORT"))
            {
                try
                {
                    // The scale is asked for before anything else. A NaN result ends the command
                    // with no message and no telemetry event.
                    double unitsScale = PromptUnits(ed);
                    if (double.IsNaN(unitsScale))
                        return;

                    var peo = new PromptEntityOptions(
                        "\nPick site-boundary polyline: ");
                    peo.SetRejectMessage("\nMust be a polyline.");
                    // Passing false for exact match also accepts classes derived from Polyline.
                    // Polyline2d and Polyline3d do not derive from Polyline, so the prompt rejects
                    // them.
                    peo.AddAllowedClass(typeof(Polyline), false);
                    var per = ed.GetEntity(peo);
                    // Cancelling or failing the pick ends the command before the drawing is read.
                    if (per.Status != PromptStatus.OK) return;

                    double centerLat, centerLon;
                    // The anchor is read in its own short transaction. Without the anchor there is
                    // no origin for the degree conversion, so no geometry is gathered.
                    if (!TryReadLeafTopoCenter(db, out centerLat, out centerLon))
                    {
                        ed.WriteMessage(
                            "\nNo LEAFTOPO anchor found. Run LEAFTOPO first to set centerLat / centerLon.");
                        return;
                    }

                    ed.WriteMessage(string.Format(
                        "\nAnchor: lat {0:F6}°, lon {1:F6}°.",
                        centerLat, centerLon));

                    // Each entry becomes one KML polygon: a name plus vertices in metres measured
                    // from the drawing origin. The boundary is always added first, followed by
                    // tracker rows in model-space iteration order.
                    var polygons = new List<(
                        string name,
                        IReadOnlyList<KmlProjectedPoint> points)>();

                    // Phase A: gather polygon vertex lists in metres.
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        // 1. Site boundary
                        var pl = tr.GetObject(per.ObjectId,
                            OpenMode.ForRead) as Polyline;
                        // The commit before returning closes the read-only transaction without any
                        // changes.
                        if (pl == null)
                        {
                            ed.WriteMessage(
                                "\nSelected entity is not a polyline.");
                            tr.Commit();
                            return;
                        }
                        // Only the 2D vertex positions are used. Bulges are not read, so arc
                        // segments are exported as straight chords between vertices.
                        polygons.Add(("Site Boundary",
                            ExtractVertices(pl, unitsScale)));

                        // 2. Tracker rows in model space.
                        var btr = (BlockTableRecord)tr.GetObject(
                            SymbolUtilityServices.GetBlockModelSpaceId(db),
                            OpenMode.ForRead);
                        // rowIdx counts only accepted entities, so row names run 1..n without gaps
                        // even when other entities sit between them. The same count is reported
                        // afterwards.
                        int rowIdx = 0;
                        foreach (ObjectId oid in btr)
                        {
                            // The cast gives null for any object that is not an Entity; that null
                            // goes to the reader.
                            var ent = tr.GetObject(oid, OpenMode.ForRead) as Entity;
                            // An object the reader rejects is skipped silently and does not
                            // advance the row number.
                            if (!TrackerRowReader.TryReadTrackerEntity(
                                ent, tr, unitsScale, out var tracker))
                                continue;
                            rowIdx++;
                            // The footprint goes through the Point2d-list overload of
                            // ExtractVertices.
                            polygons.Add((
                                string.Format("Tracker Row {0}", rowIdx),
                                ExtractVertices(tracker.Footprint, unitsScale)));
                        }
                        tr.Commit();
                        ed.WriteMessage(string.Format(
                            "\nFound {0} tracker row(s) on {1}.",
                            rowIdx, "LEAF-TRACKERS"));
                    }

                    // Phase B: prompt output path and write.
                    string dwgPath = db.Filename;
                    // For an unsaved drawing, Filename is blank, so the base name becomes "site"
                    // and the folder becomes the user's documents folder. For a saved drawing such
                    // as Jobs\North.dwg, the default becomes Jobs\North_site.kml.
                    string baseName = string.IsNullOrWhiteSpace(dwgPath)
                        ? "site"
                        : Path.GetFileNameWithoutExtension(dwgPath);
                    string defaultDir = string.IsNullOrWhiteSpace(dwgPath)
                        ? Environment.GetFolderPath(
                            Environment.SpecialFolder.Personal)
                        : Path.GetDirectoryName(dwgPath);
                    string defaultName = baseName + "_site.kml";
                    string defaultFull = Path.Combine(defaultDir, defaultName);

                    var pso = new PromptStringOptions(
                        "\nOutput KML file path <" + defaultFull + ">: ")
                    {
                        AllowSpaces = true,
                        DefaultValue = defaultFull
                    };
                    var prs = ed.GetString(pso);
                    // Only Cancel ends the command. Pressing Enter with no text returns an empty
                    // result, which falls back to the default path.
                    if (prs.Status == PromptStatus.Cancel) return;
                    string kmlPath = string.IsNullOrWhiteSpace(prs.StringResult)
                        ? defaultFull
                        : prs.StringResult.Trim();
                    // ".kml" is appended only when it is missing, ignoring case: "out" becomes
                    // "out.kml", "OUT.KML" stays as it is, and "out.txt" becomes "out.txt.kml".
                    if (!kmlPath.EndsWith(".kml", StringComparison.OrdinalIgnoreCase))
                        kmlPath += ".kml";

                    // baseName can still be empty here if the drawing file name is only an
                    // extension, because GetFileNameWithoutExtension then returns "".
                    string docName = string.IsNullOrWhiteSpace(baseName)
                        ? "Leaf Site"
                        : baseName;

                    // Vertices are in metres and the anchor in degrees; the conversion between
                    // them happens inside the exporter.
                    string kmlText = KmlBoundaryExporter.WriteKmlFromProjected(
                        polygons,
                        centerLat,
                        centerLon,
                        docName);
                    // An existing file at the path is overwritten without asking. The text is
                    // written as UTF-8 without a byte-order mark.
                    File.WriteAllText(kmlPath, kmlText);

                    ed.WriteMessage(string.Format(
                        "\nLEAFKMLEXPORT complete - wrote {0} polygon(s) to:\n  {1}",
                        polygons.Count,
                        kmlPath));
                    // count_polygons includes the boundary, so it equals the number of tracker
                    // rows plus one.
                    Telemetry.TrackEvent("LEAFKMLEXPORT",
                        new Dictionary<string, string>
                        {
                            { "command_status", "Succeeded" },
                            { "count_polygons", polygons.Count.ToString() },
                        });
                }
                catch (System.Exception ex)
                {
                    // Only the exception message reaches the user. The failure event carries no
                    // detail beyond the status.
                    ed.WriteMessage("\nLEAFKMLEXPORT error: " + ex.Message);
                    Telemetry.TrackEvent("LEAFKMLEXPORT",
                        new Dictionary<string, string>
                        {
                            { "command_status", "Failed" },
                        });
                }
            }
        }

        /// <summary>
        /// Wraps the shared prompt, passing interactive set to false. The caller treats NaN from it
        /// as "no usable scale".
        /// </summary>
        private static double PromptUnits(Editor ed)
        {
            return TerrainUnitsPrompt.PromptMetersPerDrawingUnit(
                ed, interactive: false);
        }

        // Converts a Polyline's planar vertices to metres.
        private static List<KmlProjectedPoint> ExtractVertices(
            Polyline pl, double metersPerUnit)
        {
            // The Closed flag is not read and the first vertex is not repeated, so closing the
            // ring is left to the exporter. Example: vertex (120, 40) at 0.3048 m/unit becomes
            // (36.576, 12.192).
            var pts = new List<KmlProjectedPoint>(pl.NumberOfVertices);
            for (int i = 0; i < pl.NumberOfVertices; i++)
            {
                var p = pl.GetPoint2dAt(i);
                pts.Add(new KmlProjectedPoint(p.X * metersPerUnit,
                    p.Y * metersPerUnit));
            }
            return pts;
        }

        // Same scaling pass for a tracker footprint's Point2d list.
        private static List<KmlProjectedPoint> ExtractVertices(
            IReadOnlyList<Autodesk.AutoCAD.Geometry.Point2d> points,
            double metersPerUnit)
        {
            // Scales each point by the same factor and keeps the input order and count unchanged.
            var pts = new List<KmlProjectedPoint>(points.Count);
            foreach (var p in points)
                pts.Add(new KmlProjectedPoint(p.X * metersPerUnit,
                    p.Y * metersPerUnit));
            return pts;
        }

        private static bool TryReadLeafTopoCenter(
            Database db, out double centerLat, out double centerLon)
        {
            // Both outputs are zeroed so every failure path leaves them defined. The caller
            // ignores them when the method returns false.
            centerLat = 0;
            centerLon = 0;
            try
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var nod = tr.GetObject(db.NamedObjectsDictionaryId,
                        OpenMode.ForRead) as DBDictionary;
                    // A missing dictionary, or a missing "grid" entry at the next level, both
                    // count as no anchor.
                    if (nod == null || !nod.Contains("LEAFTOPO"))
                    {
                        tr.Commit();
                        return false;
                    }
                    var dict = tr.GetObject(nod.GetAt("LEAFTOPO"),
                        OpenMode.ForRead) as DBDictionary;
                    if (dict == null || !dict.Contains("grid"))
                    {
                        tr.Commit();
                        return false;
                    }
                    var xr = tr.GetObject(dict.GetAt("grid"),
                        OpenMode.ForRead) as Xrecord;
                    // The Xrecord's Data is read before the commit while the record is still
                    // open.
                    var arr = xr?.Data?.AsArray();
                    tr.Commit();
                    // Fewer than two values means no anchor. Element 0 is read as latitude,
                    // element 1 as longitude, and any further values are ignored.
                    if (arr == null || arr.Length < 2) return false;
                    centerLat = Convert.ToDouble(arr[0].Value);
                    centerLon = Convert.ToDouble(arr[1].Value);
                    return true;
                }
            }
            catch
            {
                // Every exception, including conversion failures, is reported to the caller simply
                // as "no anchor".
                return false;
            }
        }

        /// <summary>
        /// LEAFKMLEXPORTDEMO - writes a synthetic site boundary plus two
        /// tracker rows to a KML file in the temp folder.
        /// </summary>
        [CommandMethod("LEAFKMLEXPORTDEMO")]
        public void LeafKmlExportDemoCommand()
        {
            // This command uses only the editor: no transaction, no units prompt and no telemetry.
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;
            try
            {
                // A 100 m square centred on the anchor, already in metres, so no unit scale is
                // applied.
                var boundary = new List<KmlProjectedPoint>
                {
                    new KmlProjectedPoint(-50.0, -50.0),
                    new KmlProjectedPoint(50.0, -50.0),
                    new KmlProjectedPoint(50.0, 50.0),
                    new KmlProjectedPoint(-50.0, 50.0),
                };
                // Two 10 m by 1 m rows centred at y = +20 and y = -20, both inside the boundary.
                var rowNorth = new List<KmlProjectedPoint>
                {
                    new KmlProjectedPoint(-5.0, 19.5),
                    new KmlProjectedPoint(5.0, 19.5),
                    new KmlProjectedPoint(5.0, 20.5),
                    new KmlProjectedPoint(-5.0, 20.5),
                };
                var rowSouth = new List<KmlProjectedPoint>
                {
                    new KmlProjectedPoint(-5.0, -20.5),
                    new KmlProjectedPoint(5.0, -20.5),
                    new KmlProjectedPoint(5.0, -19.5),
                    new KmlProjectedPoint(-5.0, -19.5),
                };
                var polygons = new List<(
                    string Name,
                    IReadOnlyList<KmlProjectedPoint> Points)>
                {
                    ("Site Boundary", boundary),
                    ("Tracker Row 1", rowNorth),
                    ("Tracker Row 2", rowSouth),
                };

                // The anchor is fixed at latitude 40, longitude -105.
                string kmlText = KmlBoundaryExporter.WriteKmlFromProjected(
                    polygons, 40.0, -105.0, "LEAFKMLEXPORTDEMO");
                string kmlPath = Path.Combine(Path.GetTempPath(),
                    "leafkmlexport_demo.kml");
                // A fixed file name in the temp folder, overwritten on every run.
                File.WriteAllText(kmlPath, kmlText);

                ed.WriteMessage(
                    "\nLEAFKMLEXPORTDEMO - synthetic boundary + 2 tracker rows:");
                ed.WriteMessage(string.Format(
                    "\n  Anchor: lat {0:F4}°, lon {1:F4}° (Boulder CO).",
                    40.0, -105.0));
                ed.WriteMessage(string.Format(
                    "\n  Wrote {0} polygon(s) to: {1}",
                    polygons.Count, kmlPath));
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nLEAFKMLEXPORTDEMO error: " + ex.Message);
            }
        }
    }
}
