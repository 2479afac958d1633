/*
 * Implements two AutoCAD commands for shading objects. LEAFSHADINGOBJECT shows a modal dialog
 * seeded with the last accepted parameters, then branches on the chosen kind to a placement
 * routine. Each routine prompts for points and writes its entities and any missing layers inside a
 * single transaction that it commits at the end. LEAFVEGETATIONFROMCIVIL asks whether to create
 * restriction regions, then runs the VegetationMass import and stores its result while the
 * document is locked. Both commands record a Cancelled, Succeeded or Failed telemetry event. The
 * shared helpers add layers, circles, rotated rectangles, closed polylines and fixed-height text
 * labels to the current space.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio.Pvcase
{
    /// <summary>
    /// LEAFSHADINGOBJECT — dialog-driven placement of a single PVcase shading
    /// object (tree, station, fence, vegetation). Object kind lives on its own
    /// layer so shading geometry can be classified.
    /// </summary>
    public class LeafShadingObjectCommand
    {
        /// <summary>
        /// The prefix is joined with TREE, STATION, FENCE or VEGETATION to name each kind's layer.
        /// The restriction layer is shared by the tree, station and vegetation placements; fences
        /// never draw on it.
        /// </summary>
        private const string LayerObjectPrefix = "LEAF-PVCASE-SHADING-";
        private const string LayerRestriction = "LEAF-PVCASE-SHADING-RESTRICTION";

        // Keep last-used params between invocations.
        private static ShadingObjectParams _last = new ShadingObjectParams();

        /// <summary>
        /// Registered AutoCAD command. The dialog always runs before any point prompt, so the kind
        /// and its dimensions are fixed before placement starts.
        /// </summary>
        [CommandMethod("LEAFSHADINGOBJECT")]
        public void LeafShadingObject()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFSHADINGOBJECT"))
            {
            // Dialog first.
            ShadingObjectParams p;
            // The dialog starts from _last, so it shows the values from the previous accepted run
            // in this process. The dialog is disposed when this block ends; its Result has already
            // been copied into p by then.
            using (var dlg = new ShadingObjectsForm(_last))
            {
                DialogResult r = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(dlg);
                // Both an OK result and a non-null Result are required. A cancel returns here
                // without touching _last, so the previous parameters survive for the next run.
                if (r != System.Windows.Forms.DialogResult.OK || dlg.Result == null)
                {
                    ed.WriteMessage("\nLEAFSHADINGOBJECT cancelled.\n");
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFSHADINGOBJECT", new Dictionary<string, string>
                    {
                        ["command_status"] = "Cancelled"
                    });
                    return;
                }
                p = dlg.Result;
                // _last is static, so it is shared by every invocation of this command while the
                // process runs, not per drawing.
                _last = p;
            }

            // Now click-placement.
            using (var perf = ObteVio.Performance.PerformanceCommandRunner.Begin(
                "LEAFSHADINGOBJECT",
                doc))
            {
                try
                {
                    // A placement routine that returns early because a prompt was cancelled throws
                    // nothing, so that run still reaches the Succeeded event below. A Kind value
                    // not listed here places nothing and is also logged as Succeeded.
                    switch (p.Kind)
                    {
                        case ShadingObjectKind.Tree:       PlaceTree(doc, p); break;
                        case ShadingObjectKind.Station:    PlaceStation(doc, p); break;
                        case ShadingObjectKind.Fence:      PlaceFence(doc, p); break;
                        case ShadingObjectKind.Vegetation: PlaceVegetation(doc, p); break;
                    }
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFSHADINGOBJECT", new Dictionary<string, string>
                    {
                        ["command_status"] = "Succeeded",
                        ["object_kind"] = p.Kind.ToString()
                    });
                }
                catch (Exception ex)
                {
                    // Any exception thrown inside a placement transaction leaves that transaction
                    // uncommitted. Disposing it rolls back the entities and any layers it created.
                    ed.WriteMessage($"\nLEAFSHADINGOBJECT error: {ex.GetType().Name}: {ex.Message}\n");
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFSHADINGOBJECT", new Dictionary<string, string>
                    {
                        ["command_status"] = "Failed",
                        ["object_kind"] = p.Kind.ToString()
                    });
                }
            }
            }
        }

        [CommandMethod("LEAFVEGETATIONFROMCIVIL")]
        public void LeafVegetationFromCivil()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            using (Test1.Telemetry.Telemetry.BeginCommandScope("LEAFVEGETATIONFROMCIVIL"))
            using (ObteVio.Performance.PerformanceCommandRunner.Begin(
                "LEAFVEGETATIONFROMCIVIL",
                doc))
            {
                try
                {
                    var keyword = new PromptKeywordOptions(
                        "\nCreate matching restriction regions [Yes/No] <Yes>: ")
                    {
                        AllowNone = true
                    };
                    keyword.Keywords.Add("Yes");
                    keyword.Keywords.Add("No");
                    keyword.Keywords.Default = "Yes";
                    PromptResult choice = ed.GetKeywords(keyword);
                    // Any status other than OK or None, such as Escape, ends the command before
                    // the drawing is touched.
                    if (choice.Status != PromptStatus.OK && choice.Status != PromptStatus.None)
                    {
                        Test1.Telemetry.Telemetry.TrackEvent("LEAFVEGETATIONFROMCIVIL", new Dictionary<string, string>
                        {
                            ["command_status"] = "Cancelled"
                        });
                        return;
                    }

                    // Example: Enter gives None, so createRestrictions is true. Typing No gives OK
                    // with StringResult "No", so it is false.
                    bool createRestrictions = choice.Status == PromptStatus.None
                        || string.Equals(choice.StringResult, "Yes", StringComparison.OrdinalIgnoreCase);
                    VegetationMassImportResult result;
                    // The import and the saving of its result both run under one document lock, so
                    // the stored result is the one just produced.
                    using (doc.LockDocument())
                    {
                        result = VegetationMass.ImportCivilWoodlandHeights(doc.Database, createRestrictions);
                        VegetationMass.SaveLastImportResult(doc.Database, result);
                    }

                    ed.WriteMessage(
                        "\nLEAFVEGETATIONFROMCIVIL: " +
                        $"imported {result.ImportedRegions} vegetation mass region(s) " +
                        $"from {result.SourceRegions} civil woodland polygon(s) and " +
                        $"{result.HeightLabels} height label(s); wrote {result.MeshFaces} mesh face(s).");
                    // This hint is shown only when regions were imported but no mesh faces were
                    // written.
                    if (result.ImportedRegions > 0 && result.MeshFaces == 0)
                        ed.WriteMessage(" No 3D vegetation mesh faces were created; check LEAFTOPO coverage.");
                    if (result.RestrictionRegions > 0)
                        ed.WriteMessage($" Added {result.RestrictionRegions} restriction region(s).");
                    if (result.SkippedRegions > 0)
                        ed.WriteMessage($" Skipped {result.SkippedRegions} polygon(s) with no height labels.");
                    // G6 prints at most six significant digits, e.g. 0.001 m/unit for a drawing in
                    // millimetres.
                    ed.WriteMessage($" Drawing scale={result.MetersPerUnit:G6} m/unit.");
                    foreach (string warning in result.Warnings)
                        ed.WriteMessage("\n  " + warning);
                    ed.WriteMessage("\n");

                    Test1.Telemetry.Telemetry.TrackEvent("LEAFVEGETATIONFROMCIVIL", new Dictionary<string, string>
                    {
                        ["command_status"] = "Succeeded",
                        ["count_imported_regions"] = result.ImportedRegions.ToString(),
                        ["count_mesh_faces"] = result.MeshFaces.ToString(),
                        ["count_skipped_regions"] = result.SkippedRegions.ToString()
                    });
                }
                catch (Exception ex)
                {
                    ed.WriteMessage($"\nLEAFVEGETATIONFROMCIVIL error: {ex.GetType().Name}: {ex.Message}\n");
                    Test1.Telemetry.Telemetry.TrackEvent("LEAFVEGETATIONFROMCIVIL", new Dictionary<string, string>
                    {
                        ["command_status"] = "Failed"
                    });
                }
            }
        }

        /// <summary>
        /// Places a tree. A canopy circle of diameter TreeTopDiameter goes on the tree layer, an
        /// optional wider restriction circle goes on the restriction layer, and a label sits just
        /// below the canopy. Example: diameter 8 and offset 2 give radius 4 and radius 6, with the
        /// label at center.Y − 4.5.
        /// </summary>
        private static void PlaceTree(Document doc, ShadingObjectParams p)
        {
            Editor ed = doc.Editor;
            PromptPointResult ppr = ed.GetPoint("\nTree center: ");
            if (ppr.Status != PromptStatus.OK) return;
            // The picked Z is dropped; AddCircle and AddLabel put all geometry at Z = 0.
            Point2d center = new Point2d(ppr.Value.X, ppr.Value.Y);

            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // EnsureLayer adds a layer only when it is missing. An existing layer keeps its
                // own colour, and the index given here is used only on creation.
                EnsureLayer(tr, doc.Database, LayerObjectPrefix + "TREE", 92);
                EnsureLayer(tr, doc.Database, LayerRestriction, 41);

                BlockTableRecord current = (BlockTableRecord)tr.GetObject(
                    doc.Database.CurrentSpaceId, OpenMode.ForWrite);

                // Canopy + restriction circles.
                double canopyRadius = p.TreeTopDiameter / 2.0;
                AddCircle(current, tr, center, canopyRadius, LayerObjectPrefix + "TREE");
                // An offset of zero or less skips the restriction circle entirely.
                if (p.TreeRestrictionOffset > 0)
                    AddCircle(current, tr, center, canopyRadius + p.TreeRestrictionOffset, LayerRestriction);

                // Report the dimensions as a text anchor so they aren't lost.
                AddLabel(current, tr,
                    new Point2d(center.X, center.Y - canopyRadius - 0.5),
                    $"Tree h={p.TreeTotalHeight:F1} trunk={p.TreeTrunkHeight:F1}",
                    LayerObjectPrefix + "TREE");

                tr.Commit();
                ed.WriteMessage(
                    $"\nLEAFSHADINGOBJECT placed Tree at ({center.X:F2},{center.Y:F2}) " +
                    $"top-dia={p.TreeTopDiameter:F2} restr={p.TreeRestrictionOffset:F2}\n");
            }
        }

        /// <summary>
        /// Places a station as a rectangle rotated about the picked centre. Example: length 10,
        /// width 4 and offset 1 give a 10×4 footprint and a 12×6 restriction rectangle with the
        /// same centre and angle.
        /// </summary>
        private static void PlaceStation(Document doc, ShadingObjectParams p)
        {
            Editor ed = doc.Editor;
            PromptPointResult ppr = ed.GetPoint("\nStation center: ");
            if (ppr.Status != PromptStatus.OK) return;
            Point2d center = new Point2d(ppr.Value.X, ppr.Value.Y);

            PromptAngleOptions angOpts = new PromptAngleOptions("\nRotation angle: ")
            {
                BasePoint = ppr.Value,
                UseBasePoint = true,
                AllowNone = true,
                DefaultValue = 0.0
            };
            // GetAngle returns radians. The base point lets the user drag the angle from the
            // picked centre.
            PromptDoubleResult ang = ed.GetAngle(angOpts);
            // Enter gives 0 rad, OK gives the entered value, and any other status becomes NaN,
            // which serves as the cancel marker checked on the next line.
            double angle = ang.Status == PromptStatus.None ? 0.0 :
                           ang.Status == PromptStatus.OK ? ang.Value : double.NaN;
            if (double.IsNaN(angle)) return;

            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                EnsureLayer(tr, doc.Database, LayerObjectPrefix + "STATION", 30);
                EnsureLayer(tr, doc.Database, LayerRestriction, 41);

                BlockTableRecord current = (BlockTableRecord)tr.GetObject(
                    doc.Database.CurrentSpaceId, OpenMode.ForWrite);

                // Station footprint = rotated rectangle L×W.
                AddRotatedRect(current, tr, center, p.StationLength, p.StationWidth,
                    angle, LayerObjectPrefix + "STATION");
                // Restriction = footprint + offset on every side.
                if (p.StationRestrictionOffset > 0)
                {
                    AddRotatedRect(current, tr, center,
                        p.StationLength + 2 * p.StationRestrictionOffset,
                        p.StationWidth + 2 * p.StationRestrictionOffset,
                        angle, LayerRestriction);
                }
                // The label offset is along world Y from the unrotated half-width and does not
                // follow the rotation angle.
                AddLabel(current, tr,
                    new Point2d(center.X, center.Y - p.StationWidth / 2.0 - 0.5),
                    $"Station h={p.StationHeight:F1}",
                    LayerObjectPrefix + "STATION");

                tr.Commit();
                ed.WriteMessage(
                    $"\nLEAFSHADINGOBJECT placed Station at ({center.X:F2},{center.Y:F2}) " +
                    $"L={p.StationLength:F2} W={p.StationWidth:F2} angle={angle:F2}rad\n");
            }
        }

        /// <summary>
        /// Places a fence as one open polyline with constant width FenceWidth on every segment.
        /// Points are collected until the point prompt returns anything other than OK.
        /// </summary>
        private static void PlaceFence(Document doc, ShadingObjectParams p)
        {
            Editor ed = doc.Editor;
            PromptPointResult ppr = ed.GetPoint("\nFence start: ");
            if (ppr.Status != PromptStatus.OK) return;

            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                EnsureLayer(tr, doc.Database, LayerObjectPrefix + "FENCE", 1);
                BlockTableRecord current = (BlockTableRecord)tr.GetObject(
                    doc.Database.CurrentSpaceId, OpenMode.ForWrite);

                // Collect all vertices first; the polyline is appended only
                // once the full geometry is in hand.
                Polyline pl = new Polyline();
                // SetDatabaseDefaults resets the layer to the current one, so it runs first and the
                // explicit fence layer is set after it.
                pl.SetDatabaseDefaults();
                pl.Layer = LayerObjectPrefix + "FENCE";
                pl.AddVertexAt(0, new Point2d(ppr.Value.X, ppr.Value.Y),
                    0, p.FenceWidth, p.FenceWidth);

                // i is both the index for the next vertex and the running vertex count; it starts
                // at 1 because the start point is already vertex 0.
                int i = 1;
                Point3d last = ppr.Value;
                while (true)
                {
                    PromptPointOptions opts = new PromptPointOptions(
                        "\nNext point (Enter to finish): ")
                    {
                        UseBasePoint = true,
                        BasePoint = last,
                        AllowNone = true
                    };
                    PromptPointResult r = ed.GetPoint(opts);
                    // Any non-OK status ends input, including Escape. The points picked so far are
                    // kept, unlike vegetation input, where Escape abandons the placement.
                    if (r.Status != PromptStatus.OK) break;
                    pl.AddVertexAt(i++, new Point2d(r.Value.X, r.Value.Y),
                        0, p.FenceWidth, p.FenceWidth);
                    last = r.Value;
                }

                // Returning here skips Commit, so disposing the transaction also rolls back a
                // fence layer that EnsureLayer just created.
                if (i < 2)
                {
                    ed.WriteMessage("\nLEAFSHADINGOBJECT: fence needs at least 2 points, aborting.\n");
                    return;
                }

                // The polyline joins the database only after the vertex count check passes.
                current.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);

                tr.Commit();
                // FenceHeight appears only in this message; the polyline itself carries the width
                // but no height.
                ed.WriteMessage(
                    $"\nLEAFSHADINGOBJECT placed Fence h={p.FenceHeight:F2} w={p.FenceWidth:F2} " +
                    $"vertices={i}\n");
            }
        }

        /// <summary>
        /// Collects a boundary of at least three points, converts the dialog height to drawing
        /// units, and draws the vegetation polyline through VegetationMass. It also draws the same
        /// boundary as a closed polyline on the restriction layer, plus a label.
        /// </summary>
        private static void PlaceVegetation(Document doc, ShadingObjectParams p)
        {
            Editor ed = doc.Editor;

            var boundary = new List<Point2d>();
            PromptPointResult first = ed.GetPoint("\nVegetation boundary first point: ");
            if (first.Status != PromptStatus.OK) return;
            boundary.Add(new Point2d(first.Value.X, first.Value.Y));

            Point3d last = first.Value;
            while (true)
            {
                var opts = new PromptPointOptions("\nNext point (Enter to close): ")
                {
                    UseBasePoint = true,
                    BasePoint = last,
                    AllowNone = true
                };
                PromptPointResult r = ed.GetPoint(opts);
                // Enter (None) closes the boundary, while any other non-OK status returns without
                // drawing anything.
                if (r.Status == PromptStatus.None) break;
                if (r.Status != PromptStatus.OK) return;
                boundary.Add(new Point2d(r.Value.X, r.Value.Y));
                last = r.Value;
            }

            if (boundary.Count < 3)
            {
                ed.WriteMessage("\nLEAFSHADINGOBJECT: vegetation mass needs at least 3 points.\n");
                return;
            }

            double metersPerUnit = VegetationMass.ResolveMetersPerUnit(doc.Database);
            // Negative heights are clamped to 0. Example: 10 m at 0.001 m/unit gives 10 / 0.001 =
            // 10000 drawing units.
            double heightMeters = Math.Max(0, p.VegetationHeight);
            double heightDrawingUnits = heightMeters / metersPerUnit;
            // The terrain grid is read before the transaction starts and is passed as is to
            // AppendVegetationPolyline.
            var terrain = TrackerCommand.TryReadTerrainInterpolator(doc.Database, metersPerUnit);

            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                VegetationMass.EnsureAuthoringInfrastructure(tr, doc.Database);
                BlockTableRecord current = (BlockTableRecord)tr.GetObject(
                    doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                // The height goes in three forms: metres, drawing units and feet. The feet value
                // is metres / 0.3048, so 10 m becomes about 32.81 ft.
                VegetationMass.AppendVegetationPolyline(
                    current,
                    tr,
                    boundary,
                    heightMeters,
                    heightDrawingUnits,
                    heightMeters / 0.3048,
                    "manual",
                    1,
                    terrain,
                    metersPerUnit,
                    null);

                AddClosedPolyline(current, tr, boundary, LayerRestriction);
                // The label anchor is the plain vertex average, not the area centroid.
                AddLabel(current, tr, Centroid(boundary),
                    $"Vegetation h={heightMeters:F1}m",
                    LayerObjectPrefix + "VEGETATION");

                tr.Commit();
                ed.WriteMessage(
                    $"\nLEAFSHADINGOBJECT placed Vegetation mass h={heightMeters:F2}m " +
                    $"({heightDrawingUnits:F2} drawing units) vertices={boundary.Count}\n");
            }
        }

        /// <summary>
        /// Opens the layer table for read and upgrades it only when the layer is missing. A new
        /// record joins the caller's transaction, so it is kept only if that transaction commits.
        /// </summary>
        private static void EnsureLayer(Transaction tr, Database db, string name, short colorIndex)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (lt.Has(name)) return;
            lt.UpgradeOpen();
            var rec = new LayerTableRecord
            {
                Name = name,
                Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                    Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex)
            };
            lt.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        private static void AddCircle(BlockTableRecord btr, Transaction tr,
                                      Point2d center, double radius, string layer)
        {
            // Circles always lie in the XY plane at Z = 0 with a +Z normal, whatever the picked
            // elevation.
            var c = new Circle(new Point3d(center.X, center.Y, 0), Vector3d.ZAxis, radius)
            {
                Layer = layer
            };
            btr.AppendEntity(c);
            tr.AddNewlyCreatedDBObject(c, true);
        }

        private static void AddRotatedRect(BlockTableRecord btr, Transaction tr,
                                           Point2d center, double length, double width,
                                           double angle, string layer)
        {
            // The corners are ±half-length on local x and ±half-width on local y, rotated
            // counterclockwise by angle about center. Example: L=4, W=2, angle=π/2 moves local
            // (−2,−1) to (center.X+1, center.Y−2).
            double hl = length / 2.0;
            double hw = width / 2.0;
            double cs = Math.Cos(angle);
            double sn = Math.Sin(angle);

            // Local corners (unrotated centered on origin).
            Point2d p1 = Rot(-hl, -hw, cs, sn, center);
            Point2d p2 = Rot(+hl, -hw, cs, sn, center);
            Point2d p3 = Rot(+hl, +hw, cs, sn, center);
            Point2d p4 = Rot(-hl, +hw, cs, sn, center);

            var pl = new Polyline();
            pl.AddVertexAt(0, p1, 0, 0, 0);
            pl.AddVertexAt(1, p2, 0, 0, 0);
            pl.AddVertexAt(2, p3, 0, 0, 0);
            pl.AddVertexAt(3, p4, 0, 0, 0);
            // Closed adds the fourth edge from p4 back to p1 without repeating the first vertex.
            pl.Closed = true;
            pl.Layer = layer;
            btr.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
        }

        /// <summary>
        /// Standard 2D rotation of the local offset (lx, ly) by the precomputed cos/sin, then a
        /// shift to origin.
        /// </summary>
        private static Point2d Rot(double lx, double ly, double cs, double sn, Point2d origin)
            => new Point2d(origin.X + lx * cs - ly * sn,
                           origin.Y + lx * sn + ly * cs);

        private static void AddClosedPolyline(
            BlockTableRecord btr,
            Transaction tr,
            IReadOnlyList<Point2d> points,
            string layer)
        {
            // The constructor argument only reserves capacity. The vertices still come from
            // AddVertexAt with zero bulge and zero width.
            var pl = new Polyline(points.Count);
            for (int i = 0; i < points.Count; i++) pl.AddVertexAt(i, points[i], 0, 0, 0);
            pl.Closed = true;
            pl.Layer = layer;
            btr.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
        }

        private static Point2d Centroid(IReadOnlyList<Point2d> points)
        {
            // A null or empty list yields the origin, so the division below never divides by zero.
            if (points is null || points.Count == 0) return Point2d.Origin;
            double x = 0, y = 0;
            for (int i = 0; i < points.Count; i++)
            {
                x += points[i].X;
                y += points[i].Y;
            }
            return new Point2d(x / points.Count, y / points.Count);
        }

        private static void AddLabel(BlockTableRecord btr, Transaction tr,
                                     Point2d pos, string text, string layer)
        {
            // The text height is fixed at 0.5 drawing units and does not depend on the drawing's
            // metres-per-unit.
            var dbText = new DBText
            {
                Position = new Point3d(pos.X, pos.Y, 0),
                Height   = 0.5,
                TextString = text,
                Layer = layer
            };
            btr.AppendEntity(dbText);
            tr.AddNewlyCreatedDBObject(dbText, true);
        }
    }
}
