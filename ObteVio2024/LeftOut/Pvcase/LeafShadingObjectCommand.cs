/*
 * Registers three AutoCAD commands that author shading objects and display shadows in the active
 * drawing. LEAFSHADINGOBJECT reads parameters from a modal form and keeps them in a static field
 * for the next run. It then dispatches on the object kind to a placement routine, which prompts
 * for points and writes its geometry in a single transaction. LEAFVEGETATIONFROMCIVIL asks whether
 * to add restriction regions, hands the conversion to VegetationMass under a document lock, and
 * prints the returned counts. LEAFSHADINGSHOWAT prompts for a site location and a UTC time,
 * computes the sun angles, and has ShadeProjection draw shadow lines from placed objects and, when
 * both terrain and DSM interpolators are read, from DSM cells. Each command runs inside a
 * telemetry scope and a license-requiring performance runner, and records Cancelled, Succeeded or
 * Failed events.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ObteVio.Performance;
using Test1.Telemetry;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ObteVio.Pvcase
{
    /// <summary>
    /// LEAFSHADINGOBJECT: places a tree, station, fence, or vegetation
    /// mass in the active drawing on LEAF-PVCASE-SHADING-* layers, with
    /// optional restriction outlines. Tree and station placement prompt
    /// for a single pick; fence and vegetation mass prompt for a series
    /// of points.
    /// </summary>
    public class LeafShadingObjectCommand
    {
        private const string LayerObjectPrefix = "LEAF-PVCASE-SHADING-";
        /// <summary>
        /// Shared by tree circles, station rectangles and manual vegetation outlines; EnsureLayer
        /// gives it colour 41 only when it has to create the layer.
        /// </summary>
        private const string LayerRestriction = "LEAF-PVCASE-SHADING-RESTRICTION";

        /// <summary>
        /// Static, so it survives between invocations and pre-fills the form with the previous
        /// choices; it is replaced only when the dialog returns OK with a non-null result.
        /// </summary>
        private static ShadingObjectParams _last = new ShadingObjectParams();

        [CommandMethod("LEAFSHADINGOBJECT")]
        public void LeafShadingObject()
        {
            // With no active document the command returns before any telemetry scope opens, so
            // nothing is recorded.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            using (Telemetry.BeginCommandScope("LEAFSHADINGOBJECT"))
            {
            ShadingObjectParams p;
            using (var f = new ShadingObjectsForm(_last))
            {
                // A non-OK dialog result and an OK with a null Result are both treated as a
                // cancel.
                if (Application.ShowModalDialog(f) != DialogResult.OK || f.Result == null)
                {
                    ed.WriteMessage("\nLEAFSHADINGOBJECT cancelled.\n");
                    Telemetry.TrackEvent("LEAFSHADINGOBJECT", new Dictionary<string, string>
                    {
                        { "command_status", "Cancelled" }
                    });
                    return;
                }
                p = f.Result;
                // Stored before placement runs, so the form still remembers these values even if
                // placement later throws.
                _last = p;
            }

            // The runner starts only after the dialog succeeds. The try sits inside its scope, so
            // a placement exception is reported before the runner is disposed.
            using (PerformanceCommandRunner.Begin("LEAFSHADINGOBJECT", doc, requireLicense: true))
            try
            {
                // There is no default branch: a kind outside these four places nothing and still
                // reaches the Succeeded event. The same happens when a placement routine returns
                // early because the user cancels a point prompt.
                switch (p.Kind)
                {
                    case ShadingObjectKind.Tree:
                        PlaceTree(doc, p);
                        break;
                    case ShadingObjectKind.Station:
                        PlaceStation(doc, p);
                        break;
                    case ShadingObjectKind.Fence:
                        PlaceFence(doc, p);
                        break;
                    case ShadingObjectKind.Vegetation:
                        PlaceVegetation(doc, p);
                        break;
                }
                Telemetry.TrackEvent("LEAFSHADINGOBJECT", new Dictionary<string, string>
                {
                    { "command_status", "Succeeded" },
                    { "object_kind", p.Kind.ToString() }
                });
            }
            catch (System.Exception ex)
            {
                // The exception type name is printed with the message, which helps tell AutoCAD
                // runtime errors apart from argument errors.
                ed.WriteMessage("\nLEAFSHADINGOBJECT error: " + ex.GetType().Name + ": " + ex.Message + "\n");
                Telemetry.TrackEvent("LEAFSHADINGOBJECT", new Dictionary<string, string>
                {
                    { "command_status", "Failed" },
                    { "object_kind", p.Kind.ToString() }
                });
            }
            }
        }

        [CommandMethod("LEAFVEGETATIONFROMCIVIL")]
        public void LeafVegetationFromCivil()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;

            using (Telemetry.BeginCommandScope("LEAFVEGETATIONFROMCIVIL"))
            using (PerformanceCommandRunner.Begin("LEAFVEGETATIONFROMCIVIL", doc, requireLicense: true))
            try
            {
                // AllowNone lets a bare Enter be returned as PromptStatus.None, which is handled
                // below as the Yes default.
                var restrictionPrompt = new PromptKeywordOptions("\nCreate matching restriction regions [Yes/No] <Yes>: ")
                {
                    AllowNone = true,
                };
                restrictionPrompt.Keywords.Add("Yes");
                restrictionPrompt.Keywords.Add("No");
                restrictionPrompt.Keywords.Default = "Yes";
                PromptResult restrictionResult = ed.GetKeywords(restrictionPrompt);
                // Only OK and None continue. Escape or any other status records Cancelled and
                // returns before the drawing is touched.
                if (restrictionResult.Status != PromptStatus.OK &&
                    restrictionResult.Status != PromptStatus.None)
                {
                    Telemetry.TrackEvent("LEAFVEGETATIONFROMCIVIL", new Dictionary<string, string>
                    {
                        { "command_status", "Cancelled" }
                    });
                    return;
                }
                // A bare Enter (None) counts as Yes. Otherwise the keyword is compared
                // case-insensitively, so entering No gives false.
                bool restrictionDefault = restrictionResult.Status == PromptStatus.None ||
                    string.Equals(restrictionResult.StringResult, "Yes", StringComparison.OrdinalIgnoreCase);

                VegetationMassImportResult summary;
                // The lock is held across both the import and the SaveLastImportResult call, so
                // the result is saved within the same lock as the import.
                using (doc.LockDocument())
                {
                    summary = VegetationMass.ImportCivilWoodlandHeights(
                        doc.Database,
                        createRestrictionRegions: restrictionDefault);
                    VegetationMass.SaveLastImportResult(doc.Database, summary);
                }

                ed.WriteMessage("\nLEAFVEGETATIONFROMCIVIL: " +
                    $"imported {summary.ImportedRegions} vegetation mass region(s) " +
                    $"from {summary.SourceRegions} civil woodland polygon(s) and " +
                    $"{summary.HeightLabels} height label(s); wrote {summary.MeshFaces} mesh face(s).");
                // Regions that imported but produced no mesh faces get a hint about LEAFTOPO
                // coverage, appended to the same output line.
                if (summary.ImportedRegions > 0 && summary.MeshFaces == 0)
                    ed.WriteMessage(" No 3D vegetation mesh faces were created; check LEAFTOPO coverage.");
                if (summary.RestrictionRegions > 0)
                    ed.WriteMessage($" Added {summary.RestrictionRegions} restriction region(s).");
                if (summary.SkippedRegions > 0)
                    ed.WriteMessage($" Skipped {summary.SkippedRegions} polygon(s) with no height labels.");
                // G6 keeps at most six significant digits; a scale of 0.3048 prints as 0.3048.
                ed.WriteMessage($" Drawing scale={summary.MetersPerUnit:G6} m/unit.");
                // Each warning goes on its own indented line after the summary sentence.
                foreach (string warning in summary.Warnings)
                    ed.WriteMessage("\n  " + warning);
                ed.WriteMessage("\n");
                Telemetry.TrackEvent("LEAFVEGETATIONFROMCIVIL", new Dictionary<string, string>
                {
                    { "command_status", "Succeeded" },
                    { "count_imported_regions", summary.ImportedRegions.ToString() },
                    { "count_mesh_faces", summary.MeshFaces.ToString() },
                    { "count_skipped_regions", summary.SkippedRegions.ToString() },
                });
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nLEAFVEGETATIONFROMCIVIL error: " + ex.GetType().Name + ": " + ex.Message + "\n");
                Telemetry.TrackEvent("LEAFVEGETATIONFROMCIVIL", new Dictionary<string, string>
                {
                    { "command_status", "Failed" }
                });
            }
        }

        /// <summary>
        /// Places a crown circle with radius TreeTopDiameter/2, an optional restriction circle
        /// widened by the offset, and a label. For example, diameter 8 and offset 2 give radius 4,
        /// a restriction radius of 6, and a label at center.Y − 4.5.
        /// </summary>
        private static void PlaceTree(Document doc, ShadingObjectParams p)
        {
            Editor ed = doc.Editor;
            PromptPointResult pr = ed.GetPoint("\nTree center: ");
            // A cancelled pick returns before a transaction is opened, so nothing is written.
            if (pr.Status != PromptStatus.OK) return;
            Point2d center = new Point2d(pr.Value.X, pr.Value.Y);

            // The transaction is disposed in finally, so an exception before Commit leaves it
            // uncommitted and none of the new entities are kept.
            Transaction tr = doc.Database.TransactionManager.StartTransaction();
            try
            {
                // Both layers must exist before entities are assigned to them by name; the colour
                // indexes apply only when a layer is created here.
                EnsureLayer(tr, doc.Database, "LEAF-PVCASE-SHADING-TREE", 92);
                EnsureLayer(tr, doc.Database, LayerRestriction, 41);
                // CurrentSpaceId is whichever space is active, so objects go to model or paper
                // space accordingly.
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);

                double r = p.TreeTopDiameter / 2.0;
                AddCircle(btr, tr, center, r, "LEAF-PVCASE-SHADING-TREE");
                // A zero or negative offset skips the restriction circle entirely.
                if (p.TreeRestrictionOffset > 0)
                    AddCircle(btr, tr, center, r + p.TreeRestrictionOffset, LayerRestriction);
                // The label sits 0.5 units below the bottom of the crown circle.
                AddLabel(btr, tr, new Point2d(center.X, center.Y - r - 0.5),
                    string.Format("Tree h={0:F1} trunk={1:F1}", p.TreeTotalHeight, p.TreeTrunkHeight),
                    "LEAF-PVCASE-SHADING-TREE");
                tr.Commit();
                ed.WriteMessage(string.Format(
                    "\nLEAFSHADINGOBJECT placed Tree at ({0:F2},{1:F2}) ", center.X, center.Y)
                    + string.Format("top-dia={0:F2} restr={1:F2}\n",
                        p.TreeTopDiameter, p.TreeRestrictionOffset));
            }
            finally { tr.Dispose(); }
        }

        /// <summary>
        /// Places a rotated rectangle for the station, an optional restriction rectangle with the
        /// same center and rotation, and a height label.
        /// </summary>
        private static void PlaceStation(Document doc, ShadingObjectParams p)
        {
            Editor ed = doc.Editor;
            PromptPointResult pr = ed.GetPoint("\nStation center: ");
            if (pr.Status != PromptStatus.OK) return;
            Point2d center = new Point2d(pr.Value.X, pr.Value.Y);
            // The rubber-band base point is the picked center, so the angle can be dragged around
            // it; Enter gives the 0.0 default.
            PromptAngleOptions paOpts = new PromptAngleOptions("\nRotation angle: ")
            {
                BasePoint = pr.Value,
                UseBasePoint = true,
                AllowNone = true,
                DefaultValue = 0.0
            };
            PromptDoubleResult pad = ed.GetAngle(paOpts);
            // Enter maps to 0 and OK to the entered angle in radians. Any other status becomes the
            // NaN sentinel, which ends the placement below.
            double angle = pad.Status == PromptStatus.None ? 0.0 :
                           pad.Status == PromptStatus.OK ? pad.Value :
                           double.NaN;
            if (double.IsNaN(angle)) return;

            Transaction tr = doc.Database.TransactionManager.StartTransaction();
            try
            {
                EnsureLayer(tr, doc.Database, "LEAF-PVCASE-SHADING-STATION", 30);
                EnsureLayer(tr, doc.Database, LayerRestriction, 41);
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);

                AddRotatedRect(btr, tr, center, p.StationLength, p.StationWidth, angle, "LEAF-PVCASE-SHADING-STATION");
                // The offset widens every side, so both dimensions grow by twice the offset;
                // length 10, width 4 and offset 1 give 12 × 6.
                if (p.StationRestrictionOffset > 0)
                    AddRotatedRect(btr, tr, center,
                        p.StationLength + 2.0 * p.StationRestrictionOffset,
                        p.StationWidth + 2.0 * p.StationRestrictionOffset,
                        angle, LayerRestriction);
                // The label offset uses half the width along the drawing Y axis, whatever the
                // rotation angle.
                AddLabel(btr, tr, new Point2d(center.X, center.Y - p.StationWidth / 2.0 - 0.5),
                    string.Format("Station h={0:F1}", p.StationHeight),
                    "LEAF-PVCASE-SHADING-STATION");
                tr.Commit();
                ed.WriteMessage(string.Format(
                    "\nLEAFSHADINGOBJECT placed Station at ({0:F2},{1:F2}) ",
                    center.X, center.Y)
                    + string.Format("L={0:F2} W={1:F2} angle={2:F2}rad\n",
                        p.StationLength, p.StationWidth, angle));
            }
            finally { tr.Dispose(); }
        }

        /// <summary>
        /// Builds one open polyline whose segments all have the constant width FenceWidth, adding
        /// vertices as the user picks them.
        /// </summary>
        private static void PlaceFence(Document doc, ShadingObjectParams p)
        {
            Editor ed = doc.Editor;
            PromptPointResult start = ed.GetPoint("\nFence start: ");
            if (start.Status != PromptStatus.OK) return;

            // If fewer than two points are picked, the using block ends without Commit, so the
            // layer created above is not kept.
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                EnsureLayer(tr, doc.Database, "LEAF-PVCASE-SHADING-FENCE", 1);
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                Polyline pl = new Polyline { Layer = "LEAF-PVCASE-SHADING-FENCE" };
                pl.SetDatabaseDefaults();
                pl.AddVertexAt(0, new Point2d(start.Value.X, start.Value.Y), 0, p.FenceWidth, p.FenceWidth);
                // v is both the next insertion index and the running vertex count reported at the
                // end.
                int v = 1;
                Point3d prev = start.Value;
                while (true)
                {
                    // Each prompt rubber-bands from the previous point.
                    PromptPointResult next = ed.GetPoint(new PromptPointOptions("\nNext point (Enter to finish): ")
                    {
                        UseBasePoint = true,
                        BasePoint = prev,
                        AllowNone = true
                    });
                    // Enter and Escape both stop the loop and keep the points already picked.
                    if (next.Status != PromptStatus.OK) break;
                    pl.AddVertexAt(v++, new Point2d(next.Value.X, next.Value.Y), 0, p.FenceWidth, p.FenceWidth);
                    prev = next.Value;
                }
                // v < 2 means only the start point exists, which is too few to form a segment.
                if (v < 2)
                {
                    ed.WriteMessage("\nLEAFSHADINGOBJECT: fence needs at least 2 points, aborting.\n");
                    return;
                }
                btr.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                tr.Commit();
                // The fence height appears only in this message; the polyline carries the width
                // but not the height.
                ed.WriteMessage(string.Format(
                    "\nLEAFSHADINGOBJECT placed Fence h={0:F2} w={1:F2} ",
                    p.FenceHeight, p.FenceWidth)
                    + string.Format("vertices={0}\n", v));
            }
        }

        /// <summary>
        /// Collects a closed boundary, converts the height from metres to drawing units, and writes
        /// a vegetation polyline, a matching restriction outline and a label in one transaction.
        /// </summary>
        private static void PlaceVegetation(Document doc, ShadingObjectParams p)
        {
            Editor ed = doc.Editor;
            PromptPointResult first = ed.GetPoint("\nVegetation boundary first point: ");
            if (first.Status != PromptStatus.OK) return;

            List<Point2d> pts = new List<Point2d> { new Point2d(first.Value.X, first.Value.Y) };
            Point3d last = first.Value;
            while (true)
            {
                PromptPointResult nxt = ed.GetPoint(new PromptPointOptions("\nNext point (Enter to close): ")
                {
                    UseBasePoint = true,
                    BasePoint = last,
                    AllowNone = true
                });
                // Enter closes the boundary. Escape abandons the whole placement, unlike the
                // fence, which keeps its points.
                if (nxt.Status == PromptStatus.None) break;
                if (nxt.Status != PromptStatus.OK) return;
                pts.Add(new Point2d(nxt.Value.X, nxt.Value.Y));
                last = nxt.Value;
            }
            // The check runs before any transaction, so too few points leave the drawing
            // unchanged.
            if (pts.Count < 3)
            {
                ed.WriteMessage("\nLEAFSHADINGOBJECT: vegetation mass needs at least 3 points.\n");
                return;
            }

            double metersPerUnit = VegetationMass.ResolveMetersPerUnit(doc.Database);
            // Negative heights are clamped to zero.
            double heightMeters = Math.Max(0.0, p.VegetationHeight);
            // For example, 12 m at 0.3048 m per unit gives about 39.37 drawing units.
            double heightDrawing = heightMeters / metersPerUnit;
            var terrainInterp = TrackerCommand.TryReadTerrainInterpolator(doc.Database, metersPerUnit);

            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                VegetationMass.EnsureAuthoringInfrastructure(tr, doc.Database);
                BlockTableRecord btr = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                // The same drawing-unit height is passed as both the absolute maximum elevation
                // and the relative height. The database output is in feet: 12 m / 0.3048 ≈ 39.37.
                VegetationMass.AppendVegetationPolyline(
                    btr, tr, pts,
                    absoluteMaxElevationDrawingUnits: heightDrawing,
                    heightDrawingUnits: heightDrawing,
                    absoluteHeightDbOutput: heightMeters / 0.3048,
                    source: "manual",
                    closed: 1,
                    terrainInterp: terrainInterp,
                    metersPerUnit: metersPerUnit);
                // The restriction outline reuses the same vertices, closed, on the shared
                // restriction layer.
                AddClosedPolyline(btr, tr, pts, LayerRestriction);
                // Centroid is the vertex average, not the area centroid, so the label can fall
                // outside a strongly concave boundary.
                AddLabel(btr, tr, Centroid(pts),
                    string.Format("Vegetation h={0:F1}m", heightMeters),
                    "LEAF-PVCASE-SHADING-VEGETATION");
                tr.Commit();
                ed.WriteMessage(string.Format(
                    "\nLEAFSHADINGOBJECT placed Vegetation mass h={0:F2}m ", heightMeters)
                    + string.Format("({0:F2} drawing units) vertices={1}\n",
                        heightDrawing, pts.Count));
            }
        }

        /// <summary>
        /// Opens the layer table for read and upgrades to write only when the name is missing; an
        /// existing layer keeps its colour and settings.
        /// </summary>
        private static void EnsureLayer(Transaction tr, Database db, string name, short colorIndex)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (lt.Has(name)) return;
            lt.UpgradeOpen();
            var record = new LayerTableRecord
            {
                Name = name,
                Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(
                    Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex)
            };
            lt.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
        }

        /// <summary>
        /// Draws the circle flat at Z = 0 with a +Z normal, whatever the picked point's elevation.
        /// </summary>
        private static void AddCircle(BlockTableRecord btr, Transaction tr,
            Point2d center, double radius, string layer)
        {
            var c = new Circle(new Point3d(center.X, center.Y, 0), Vector3d.ZAxis, radius)
            {
                Layer = layer
            };
            btr.AppendEntity(c);
            tr.AddNewlyCreatedDBObject(c, true);
        }

        /// <summary>
        /// Computes the corners in a local frame centered on the origin and rotates them about
        /// center. For length 4, width 2 and angle π/2, corner (−2, −1) maps to (center.X + 1,
        /// center.Y − 2).
        /// </summary>
        private static void AddRotatedRect(BlockTableRecord btr, Transaction tr,
            Point2d center, double length, double width, double angle, string layer)
        {
            double halfL = length / 2.0;
            double halfW = width / 2.0;
            double cs = Math.Cos(angle), sn = Math.Sin(angle);
            var p1 = Rot(-halfL, -halfW, cs, sn, center);
            var p2 = Rot(+halfL, -halfW, cs, sn, center);
            var p3 = Rot(+halfL, +halfW, cs, sn, center);
            var p4 = Rot(-halfL, +halfW, cs, sn, center);

            var pl = new Polyline();
            // Vertices go in counter-clockwise local order with zero bulge and width, so every
            // edge is straight and thin.
            pl.AddVertexAt(0, p1, 0, 0, 0);
            pl.AddVertexAt(1, p2, 0, 0, 0);
            pl.AddVertexAt(2, p3, 0, 0, 0);
            pl.AddVertexAt(3, p4, 0, 0, 0);
            pl.Closed = true;
            pl.Layer = layer;
            btr.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
        }

        /// <summary>
        /// Rotates the local offset (lx, ly) by the angle whose cosine and sine are cs and sn, then
        /// translates it by origin.
        /// </summary>
        private static Point2d Rot(double lx, double ly, double cs, double sn, Point2d origin)
        {
            return new Point2d(
                origin.X + lx * cs - ly * sn,
                origin.Y + lx * sn + ly * cs);
        }

        /// <summary>
        /// Closed = true adds the closing segment, so the first point should not be repeated at the
        /// end of the list.
        /// </summary>
        private static void AddClosedPolyline(BlockTableRecord btr, Transaction tr,
            IReadOnlyList<Point2d> points, string layer)
        {
            var pl = new Polyline(points.Count);
            for (int i = 0; i < points.Count; i++)
                pl.AddVertexAt(i, points[i], 0, 0, 0);
            pl.Closed = true;
            pl.Layer = layer;
            btr.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
        }

        /// <summary>
        /// Averages the vertex coordinates and returns the origin for a null or empty list. The
        /// triangle (0,0), (6,0), (0,3) gives (2,1).
        /// </summary>
        private static Point2d Centroid(IReadOnlyList<Point2d> points)
        {
            if (points == null || points.Count == 0) return Point2d.Origin;
            double x = 0, y = 0;
            for (int i = 0; i < points.Count; i++) { x += points[i].X; y += points[i].Y; }
            return new Point2d(x / points.Count, y / points.Count);
        }

        private static void AddLabel(BlockTableRecord btr, Transaction tr,
            Point2d pos, string text, string layer)
        {
            // The text height is fixed at 0.5 drawing units whatever the drawing scale, and
            // Position is the default left-aligned insertion point.
            var t = new DBText
            {
                Position = new Point3d(pos.X, pos.Y, 0),
                Height = 0.5,
                TextString = text,
                Layer = layer
            };
            btr.AppendEntity(t);
            tr.AddNewlyCreatedDBObject(t, true);
        }
    }

    /// <summary>
    /// LEAFSHADINGSHOWAT: computes the sun position for a site location
    /// and UTC time, then draws shadow lines on LEAF-PVCASE-SHADOWS from
    /// placed shading objects and, when terrain and DSM data are
    /// available, from DSM cells.
    /// </summary>
    public class LeafShadingShowAtCommand
    {
        /// <summary>
        /// The three assumed heights are in metres and are passed to ShadeProjection for trees,
        /// stations and fences.
        /// </summary>
        private const double AssumedTreeHeightM = 6.0;
        private const double AssumedStationHeightM = 2.5;
        private const double AssumedFenceHeightM = 2.0;
        /// <summary>
        /// Caps the length of both the object shadow lines and the DSM shadow lines, in metres.
        /// </summary>
        private const double MaxShadowLengthM = 200.0;
        private const string LayerShadows = "LEAF-PVCASE-SHADOWS";
        /// <summary>
        /// Passed as the minimum height for the DSM shadow pass.
        /// </summary>
        private const double DsmShadowMinHeightM = 2.0;

        [CommandMethod("LEAFSHADINGSHOWAT")]
        public void LeafShadingShowAt()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Editor ed = doc.Editor;

            using (Telemetry.BeginCommandScope("LEAFSHADINGSHOWAT"))
            using (PerformanceCommandRunner.Begin("LEAFSHADINGSHOWAT", doc, requireLicense: true))
            try
            {
                // Resolve supplies the prompt defaults; when haveDefault is false, the message
                // reports which fallback source supplied them.
                ShadingSiteLocationDefaults.Resolve(
                    doc.Database, out double defaultLat, out double defaultLon, out bool haveDefault, out string defaultSource);
                if (!haveDefault)
                    ed.WriteMessage("\nLEAFSHADINGSHOWAT: defaulting site location from " + defaultSource + " " +
                        string.Format("({0:F5}, {1:F5}).", defaultLat, defaultLon));

                // A NaN return means the user cancelled, so a Cancelled event is recorded and the
                // command stops.
                double lat = PromptDbl(ed, "Latitude (deg N)", defaultLat, allowNeg: true);
                if (double.IsNaN(lat)) { Telemetry.TrackEvent("LEAFSHADINGSHOWAT", new Dictionary<string, string> { { "command_status", "Cancelled" } }); return; }
                double lon = PromptDbl(ed, "Longitude (deg E)", defaultLon, allowNeg: true);
                if (double.IsNaN(lon)) { Telemetry.TrackEvent("LEAFSHADINGSHOWAT", new Dictionary<string, string> { { "command_status", "Cancelled" } }); return; }
                // The cast truncates toward zero, so 6.9 becomes month 6. Out-of-range values make
                // the DateTime constructor throw, and the catch reports that as Failed.
                int year = (int)PromptDbl(ed, "Year", 2026, allowNeg: false);
                int month = (int)PromptDbl(ed, "Month", 6, allowNeg: false);
                int day = (int)PromptDbl(ed, "Day", 21, allowNeg: false);
                int hour = (int)PromptDbl(ed, "Hour (UTC)", 18, allowNeg: false);
                int minute = (int)PromptDbl(ed, "Minute", 0, allowNeg: false);
                // The hour and minute are taken as UTC, so local site time must be converted
                // before it is entered.
                DateTime ts = new DateTime(year, month, day, hour, minute, 0, DateTimeKind.Utc);
                SunPosition sun = SunPositionCalculator.Calculate(lat, lon, ts);
                // This scale comes from TrackerSlopeDrawing, not from VegetationMass as in manual
                // vegetation placement.
                double metersPerUnit = TrackerSlopeDrawing.ActiveMetersPerUnit();

                ed.WriteMessage(string.Format(
                    "\nLEAFSHADINGSHOWAT: sun @ {0:yyyy-MM-dd HH:mm}Z ", ts)
                    + string.Format("lat={0:F3} lon={1:F3} → ", lat, lon)
                    + string.Format("elev={0:F2}° az={1:F2}° ", sun.ElevationDeg, sun.AzimuthDeg)
                    + "(" + (sun.IsNighttime ? "night" : "day") + ")");

                int projected = ShadeProjection.DropShadowTails(
                    doc.Database, sun.ElevationDeg, sun.AzimuthDeg,
                    AssumedTreeHeightM, AssumedStationHeightM, AssumedFenceHeightM,
                    MaxShadowLengthM, LayerShadows, metersPerUnit);

                int dsmCastsCount = 0;
                var terrainInterp = TrackerCommand.TryReadTerrainInterpolator(doc.Database, metersPerUnit);
                var dsmInterp = TerrainCommand.TryReadDsmInterpolator(doc.Database, metersPerUnit);
                // DSM-cell shadows are drawn only when both interpolators were read; otherwise
                // their count stays 0.
                if (terrainInterp != null && dsmInterp != null)
                {
                    dsmCastsCount = ShadeProjection.DropShadowTailsFromDsm(
                        doc.Database, terrainInterp, dsmInterp,
                        sun.ElevationDeg, sun.AzimuthDeg,
                        DsmShadowMinHeightM, MaxShadowLengthM,
                        LayerShadows, metersPerUnit);
                }
                ed.WriteMessage(string.Format(
                    "\nLEAFSHADINGSHOWAT: drew {0} object-tail + {1} ", projected, dsmCastsCount)
                    + "DSM-cell shadow lines on LEAF-PVCASE-SHADOWS.\n");
                Telemetry.TrackEvent("LEAFSHADINGSHOWAT", new Dictionary<string, string>
                {
                    { "command_status", "Succeeded" },
                    { "count_object_tails", projected.ToString() },
                    { "count_dsm_tails", dsmCastsCount.ToString() }
                });
            }
            catch (System.Exception ex)
            {
                // Unlike the other commands' error messages, this one omits the exception type
                // name.
                ed.WriteMessage("\nLEAFSHADINGSHOWAT error: " + ex.Message + "\n");
                Telemetry.TrackEvent("LEAFSHADINGSHOWAT", new Dictionary<string, string>
                {
                    { "command_status", "Failed" }
                });
            }
        }

        /// <summary>
        /// Enter returns dflt and OK returns the typed value. Escape or any other status returns
        /// NaN, which callers treat as a cancel. With allowNeg false, the prompt itself rejects
        /// negative input.
        /// </summary>
        private static double PromptDbl(Editor ed, string label, double dflt, bool allowNeg)
        {
            var opts = new PromptDoubleOptions($"\n{label} <{dflt}>: ")
            {
                AllowNone = true,
                AllowNegative = allowNeg,
                DefaultValue = dflt,
                UseDefaultValue = true
            };
            var pr = ed.GetDouble(opts);
            if (pr.Status == PromptStatus.None) return dflt;
            if (pr.Status != PromptStatus.OK) return double.NaN;
            return pr.Value;
        }
    }
}
