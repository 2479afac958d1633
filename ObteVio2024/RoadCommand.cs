/*
 * Adds the LEAFROAD command. It takes a drawing-unit scale, a centerline polyline (picked, or
 * drawn from two points), road widths and a cross-slope. It then draws carriageway and shoulder
 * edge polylines offset from the centerline, plus a labelled schematic cross-section below the
 * road's midpoint. Centerline vertices are copied into plain (x, y) tuples in one transaction and
 * all drawing happens in a second, so ComputeOffsetPolyline, ComputePolylineBufferPolygon and
 * GetMidpoint work on tuples alone. Widths are prompted and kept in drawing units and converted to
 * metres only for the cross-section and the summary. EnsureLayer runs for each layer before any
 * entity is assigned to it.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Test1.Telemetry;

namespace ObteVio
{
    public class RoadCommand
    {
        /// <summary>
        /// All four edge polylines share this layer, created with ACI colour 4 in the drawing
        /// transaction.
        /// </summary>
        private const string RoadEdgeLayer = "LEAF-ROAD-EDGE";
        /// <summary>
        /// Holds both the cross-section profile and its MText label, and is created with ACI colour
        /// 7 just before DrawCrossSection runs.
        /// </summary>
        private const string RoadXsecLayer = "LEAF-ROAD-XSEC";

        [CommandMethod("LEAFROAD")]
        public void LeafRoadCommand()
        {
            Document doc   = Application.DocumentManager.MdiActiveDocument;
            Database db    = doc.Database;
            Editor ed      = doc.Editor;

            // The telemetry scope wraps the whole try, so it ends on every exit path, including
            // the early returns on cancel, which send no TrackEvent.
            using (Telemetry.BeginCommandScope("LEAFROAD"))
            try
            {
                // ── 1. Terrain scale ──────────────────────────────────────────
                if (!TerrainUnitsPrompt.TryPromptMetersPerDrawingUnit(ed, out double metersPerUnit, false))
                    return;

                // A scale below 0.5 m per unit, such as 0.3048 for feet, labels the prompts in ft,
                // and anything else labels them in m. Only the prompts use this label; the summary
                // always reports metres.
                string unitLabel = metersPerUnit < 0.5 ? "ft" : "m";

                // ── 2. Select or create centreline polyline ───────────────────
                var polyPrompt = new PromptEntityOptions(
                    "\nSelect road centerline polyline (Enter = draw two points): ");
                polyPrompt.SetRejectMessage("\nPlease select a Polyline.");
                // exactMatch false also accepts classes derived from Polyline.
                polyPrompt.AddAllowedClass(typeof(Polyline), exactMatch: false);
                // AllowNone makes Enter return PromptStatus.None instead of rejecting it, and the
                // else branch below turns that into the two-point path.
                polyPrompt.AllowNone = true;

                PromptEntityResult polyRes = ed.GetEntity(polyPrompt);
                // Only Cancel stops here; any other non-OK status falls through to the two-point
                // path.
                if (polyRes.Status == PromptStatus.Cancel) return;

                ObjectId centerlineId = ObjectId.Null;

                if (polyRes.Status == PromptStatus.OK)
                {
                    centerlineId = polyRes.ObjectId;
                }
                else
                {
                    // Enter → draw two points to create a simple 2-vertex polyline
                    var p1 = ed.GetPoint(new PromptPointOptions("\nCenterline start point: "));
                    if (p1.Status != PromptStatus.OK) return;
                    var p2 = ed.GetPoint(new PromptPointOptions("\nCenterline end point: "));
                    if (p2.Status != PromptStatus.OK) return;

                    // The drawn centerline is committed in its own transaction so step 4 can
                    // reopen it by id, the same way as a picked one.
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        var btr = (BlockTableRecord)tr.GetObject(
                            db.CurrentSpaceId, OpenMode.ForWrite);
                        // LEAF-ROAD must exist before the new polyline's Layer is set below.
                        // EnsureLayer does nothing when the layer is already there.
                        EnsureLayer(tr, db, "LEAF-ROAD", colorIndex: 2);
                        var pl = new Polyline();
                        pl.AddVertexAt(0, new Point2d(p1.Value.X, p1.Value.Y), 0, 0, 0);
                        pl.AddVertexAt(1, new Point2d(p2.Value.X, p2.Value.Y), 0, 0, 0);
                        pl.Layer = "LEAF-ROAD";
                        btr.AppendEntity(pl);
                        tr.AddNewlyCreatedDBObject(pl, true);
                        centerlineId = pl.ObjectId;
                        tr.Commit();
                    }
                }

                // ── 3. Prompt road parameters using terrain-sensitive defaults ─
                double defaultWidthUnits = Math.Round(6.0 / metersPerUnit, 2);
                // The default of 6 m is converted to drawing units and rounded to 2 decimals. At
                // 0.3048 m per unit, 6 / 0.3048 = 19.685 becomes 19.69, shown as 19.7 by F1.
                var widthOpts = new PromptDoubleOptions(
                    $"\nRoad carriageway width ({unitLabel}) <{defaultWidthUnits:F1}>: ")
                {
                    DefaultValue = defaultWidthUnits,
                    AllowNone    = true,
                    AllowNegative = false,
                    AllowZero     = false,
                };
                var widthRes = ed.GetDouble(widthOpts);
                if (widthRes.Status == PromptStatus.Cancel) return;

                // Enter (None) takes the default, and the prompt rejects zero and negatives. The
                // width is therefore always positive, and the edges below never collapse onto the
                // centerline.
                double roadWidthUnits = widthRes.Status == PromptStatus.None ? widthOpts.DefaultValue : widthRes.Value;

                // The default shoulder is 1 m in drawing units. Zero is allowed here, which draws
                // the shoulder edges on top of the carriageway edges.
                double defaultShoulderUnits = Math.Round(1.0 / metersPerUnit, 2);
                var shoulderOpts = new PromptDoubleOptions(
                    $"\nShoulder width ({unitLabel}) <{defaultShoulderUnits:F1}>: ")
                {
                    DefaultValue  = defaultShoulderUnits,
                    AllowNone     = true,
                    AllowNegative = false,
                    AllowZero     = true,
                };
                var shoulderRes = ed.GetDouble(shoulderOpts);
                if (shoulderRes.Status == PromptStatus.Cancel) return;

                double shoulderWidthUnits = shoulderRes.Status == PromptStatus.None ? shoulderOpts.DefaultValue : shoulderRes.Value;

                var crossSlopeOpts = new PromptDoubleOptions(
                    "\nCross-slope % for drainage (0-10) <2.0>: ")
                {
                    DefaultValue  = 2.0,
                    AllowNone     = true,
                    AllowNegative = false,
                    AllowZero     = true,
                };
                var crossSlopeRes = ed.GetDouble(crossSlopeOpts);
                if (crossSlopeRes.Status == PromptStatus.Cancel) return;

                double crossSlopePct = crossSlopeRes.Status == PromptStatus.None ? crossSlopeOpts.DefaultValue : crossSlopeRes.Value;
                // The prompt rejects negatives and values above 10 are clamped, so the slope ends
                // between 0 and 10; for example, 15 becomes 10.0.
                crossSlopePct = Math.Min(crossSlopePct, 10.0);

                // ── 4. Read centerline geometry ───────────────────────────────
                List<(double x, double y)> centerPts;
                double totalLength;
                bool closed;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var pl = tr.GetObject(centerlineId, OpenMode.ForRead) as Polyline;
                    if (pl == null) { ed.WriteMessage("\nFailed to read centerline - aborting."); return; }

                    // Only vertex positions are copied and any arc bulges are dropped, so the
                    // offsets follow the straight chords between vertices.
                    centerPts = new List<(double, double)>(pl.NumberOfVertices);
                    for (int i = 0; i < pl.NumberOfVertices; i++)
                    {
                        var pt = pl.GetPoint2dAt(i);
                        centerPts.Add((pt.X, pt.Y));
                    }
                    // The length comes from the entity itself and feeds both the midpoint search
                    // and the summary.
                    totalLength = pl.Length;
                    // A closed centerline (a loop road) gives closed edges along its closing
                    // segment too; a closed two-vertex one is a single segment, offset as open.
                    closed = pl.Closed && pl.NumberOfVertices > 2;
                    tr.Commit();
                }

                // This is checked after the transaction because the offset helper throws on fewer
                // than two points.
                if (centerPts.Count < 2)
                {
                    ed.WriteMessage("\nCenterline has fewer than 2 vertices - aborting.");
                    return;
                }

                // ── 5. Compute offset edge lines and draw ─────────────────────
                double halfWidth = roadWidthUnits / 2.0;

                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                    // Ensuring LEAF-ROAD again covers a picked centerline, where the two-point
                    // branch never ran.
                    EnsureLayer(tr, db, "LEAF-ROAD",      colorIndex: 2);
                    EnsureLayer(tr, db, RoadEdgeLayer,    colorIndex: 4);

                    // Carriageway edges on both sides of the centerline
                    DrawOffsetPolyline(btr, tr, centerPts, halfWidth,  RoadEdgeLayer, closed);
                    // Positive offsets follow each segment's left-hand normal and negative ones
                    // its right. For a centerline from (0,0) to (10,0) with halfWidth 3, the edges
                    // run at y = 3 and y = -3.
                    DrawOffsetPolyline(btr, tr, centerPts, -halfWidth, RoadEdgeLayer, closed);

                    // Shoulder edges
                    double shoulderOffset = halfWidth + shoulderWidthUnits;
                    // Shoulder edges are measured from the centerline, so halfWidth 3 with
                    // shoulder 1 puts them at ±4.
                    DrawOffsetPolyline(btr, tr, centerPts, shoulderOffset,  RoadEdgeLayer, closed);
                    DrawOffsetPolyline(btr, tr, centerPts, -shoulderOffset, RoadEdgeLayer, closed);

                    // Created before DrawCrossSection, which assigns this layer to both of its
                    // entities.
                    EnsureLayer(tr, db, RoadXsecLayer,    colorIndex: 7);

                    // ── 6. Cross-section strip at the midpoint of the road ────
                    var crossSectionOrigin = GetMidpoint(centerPts, totalLength);
                    double refX = crossSectionOrigin.x;
                    // The strip drops by four times the shoulder offset; for example, width 6 with
                    // 1-unit shoulders gives offset 4, so the strip sits 16 units below the
                    // midpoint.
                    double refY = crossSectionOrigin.y - shoulderOffset * 4; // place below

                    var xOrigin = new Point2d(refX, refY);

                    DrawCrossSection(btr, tr, xOrigin,
                        roadWidthUnits, shoulderWidthUnits,
                        crossSlopePct, metersPerUnit, unitLabel);

                    // One commit writes all four edges and the cross-section together. An
                    // exception before it leaves none of them in the drawing.
                    tr.Commit();
                }

                // ── 7. Summary ────────────────────────────────────────────────
                double lengthM    = totalLength * metersPerUnit;
                double roadWidthM = roadWidthUnits * metersPerUnit;
                double totalWidthM = (roadWidthUnits + 2 * shoulderWidthUnits) * metersPerUnit;
                // The area uses carriageway width only, with shoulders excluded; for example, 200
                // m × 6 m gives 1200 m².
                double areaM2      = lengthM * roadWidthM;

                ed.WriteMessage($"\nLEAFROAD - Road design summary:");
                ed.WriteMessage($"\n  Centerline length   : {lengthM:F1} m");
                ed.WriteMessage($"\n  Carriageway width   : {roadWidthM:F1} m");
                ed.WriteMessage($"\n  Total width (w/ shoulders): {totalWidthM:F1} m");
                ed.WriteMessage($"\n  Carriageway surface area  : {areaM2:F0} m²");
                ed.WriteMessage($"\n  Cross-slope         : {crossSlopePct:F1} %");
                ed.WriteMessage($"\n  Cross-section view placed below centerline midpoint.");
                // The length is truncated to whole metres for the event, so 123.9 m is sent as
                // 123.
                Telemetry.TrackEvent("LEAFROAD", new Dictionary<string, string>
                {
                    { "command_status", "Succeeded" },
                    { "count_length_m", ((int)lengthM).ToString() }, // Static key, numeric string value
                });
            }
            catch (System.Exception ex)
            {
                // Any exception after the scope opens lands here. The message is shown and a
                // Failed event is recorded instead of the success event.
                ed.WriteMessage($"\nLEAFROAD error: {ex.Message}");
                Telemetry.TrackEvent("LEAFROAD", new Dictionary<string, string>
                {
                    { "command_status", "Failed" },
                });
            }
        }

        /// <summary>Pure offset-polyline computation: each vertex is moved along the
        /// averaged unit normal of its adjacent segments; when <paramref name="closed"/>, the
        /// last and first vertices are adjacent too. No AutoCAD session required.</summary>
        public static List<(double x, double y)> ComputeOffsetPolyline(
            IReadOnlyList<(double x, double y)> centerPts, double offsetDu, bool closed = false)
        {
            // Throws for null input or fewer than two points, since each vertex needs at least one
            // adjacent segment.
            if (centerPts == null || centerPts.Count < 2)
                throw new ArgumentException("Need at least 2 centre points.", "centerPts");
            int n = centerPts.Count;
            var offsetDir = new (double x, double y)[n];
            for (int i = 0; i < n; i++)
            {
                double tx = 0.0, ty = 0.0;
                int count = 0;
                // Forward segment normal. It is skipped for the last vertex of an open line and
                // wraps to vertex 0 when closed.
                if (i < n - 1 || closed)
                {
                    // (-dy, dx) divided by the length is the left-hand unit normal; a segment
                    // heading along +x gives (0, 1).
                    double dx = centerPts[(i + 1) % n].x - centerPts[i].x;
                    double dy = centerPts[(i + 1) % n].y - centerPts[i].y;
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    // Zero-length segments from repeated vertices add no normal, so they do not
                    // skew the average.
                    if (len > 1e-9)
                    {
                        tx += -dy / len;
                        ty += dx / len;
                        count++;
                    }
                }
                // Backward segment normal, taken from the previous vertex. Index i + n - 1 keeps
                // the modulo non-negative when i is 0.
                if (i > 0 || closed)
                {
                    double dx = centerPts[i].x - centerPts[(i + n - 1) % n].x;
                    double dy = centerPts[i].y - centerPts[(i + n - 1) % n].y;
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    if (len > 1e-9)
                    {
                        tx += -dy / len;
                        ty += dx / len;
                        count++;
                    }
                }
                // The sum of two unit normals is averaged, then divided by its squared length
                // below. The edge at a bend therefore moves along the bisector far enough to keep
                // a constant width from each segment.
                if (count > 1)
                {
                    tx /= count;
                    ty /= count;
                }
                // Worked example at a right-angle bend with normals (0,1) and (-1,0): the average
                // is (-0.5, 0.5) and its squared length is 0.5. That gives direction (-1, 1), so
                // the vertex moves offsetDu·√2 and stays offsetDu from both segments.
                double tl = Math.Sqrt(tx * tx + ty * ty);
                // When the normals cancel (a full reversal), or every adjacent segment has zero
                // length, the direction falls back to (0, 1).
                offsetDir[i] = tl > 1e-9 ? (tx / (tl * tl), ty / (tl * tl)) : (0.0, 1.0);
            }
            var offsetPts = new List<(double x, double y)>(n);
            // Each output vertex matches its centre vertex by index, so the result always has n
            // points.
            for (int i = 0; i < n; i++)
                offsetPts.Add((centerPts[i].x + offsetDir[i].x * offsetDu,
                               centerPts[i].y + offsetDir[i].y * offsetDu));
            return offsetPts;
        }

        /// <summary>
        /// Closed buffer ring around the centerline: the +halfWidthDu offset edge followed by
        /// the reversed -halfWidthDu offset edge. Geometry-only, no AutoCAD session required.
        /// halfWidthDu must be &gt; 0.
        /// </summary>
        public static List<(double x, double y)> ComputePolylineBufferPolygon(
            IReadOnlyList<(double x, double y)> centerPts, double halfWidthDu)
        {
            if (centerPts == null || centerPts.Count < 2)
                throw new ArgumentException("Need at least 2 centre points.", "centerPts");
            // A positive half-width keeps the outside edge on the left of the centerline and the
            // inside edge on the right.
            if (halfWidthDu <= 0.0)
                throw new ArgumentException("Buffer half-width must be > 0.", "halfWidthDu");

            // Both edges are computed as open offsets, whatever shape the input has.
            var outsideEdge = ComputeOffsetPolyline(centerPts, halfWidthDu);
            var insideEdge  = ComputeOffsetPolyline(centerPts, -halfWidthDu);

            var polygon = new List<(double x, double y)>(outsideEdge.Count + insideEdge.Count);
            polygon.AddRange(outsideEdge);
            // Reversing the inside edge makes the ring continuous. Centre points (0,0),(10,0) with
            // half-width 1 give (0,1),(10,1),(10,-1),(0,-1): 2n vertices, with no repeated closing
            // point.
            for (int i = insideEdge.Count - 1; i >= 0; i--)
                polygon.Add(insideEdge[i]);
            return polygon;
        }

        /// <summary>
        /// Turns ComputeOffsetPolyline's points into a zero-width polyline on the given layer,
        /// closed when closed is true. It appends the polyline to btr inside the caller's
        /// transaction, which must have btr open for write.
        /// </summary>
        private static void DrawOffsetPolyline(
            BlockTableRecord btr, Transaction tr,
            IReadOnlyList<(double x, double y)> centerPts,
            double offsetDu, string layer, bool closed)
        {
            var pts = ComputeOffsetPolyline(centerPts, offsetDu, closed);

            var pl = new Polyline();
            for (int i = 0; i < pts.Count; i++)
                pl.AddVertexAt(i, new Point2d(pts[i].x, pts[i].y), 0, 0, 0);
            pl.Closed = closed;

            pl.Layer = layer;
            btr.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
        }

        /// <summary>
        /// Draws a five-vertex crowned profile and a two-line MText label at origin. Widths arrive
        /// in drawing units, are turned into metres for the slope arithmetic, and are converted
        /// back to drawing units through normFactor.
        /// </summary>
        private static void DrawCrossSection(
            BlockTableRecord btr, Transaction tr,
            Point2d origin,
            double roadWidthDu, double shoulderWidthDu,
            double crossSlopePct, double mPerDu, string unitLabel)
        {
            double roadW  = roadWidthDu * mPerDu;
            double shldW  = shoulderWidthDu * mPerDu;
            double halfTotal = roadW / 2.0 + shldW;

            // Draw schematic cross-section using exaggerated shape:
            // Left shoulder → slope left → crown → slope right → right shoulder
            // Vertical exaggeration 10× for readability at terrain scale
            double vExagg    = 10.0;
            double normFactor = 1.0 / mPerDu;     // convert m to drawing units

            // Worked example with a 6 m road, 1 m shoulders and a 2 % slope: crownRise = 3 × 0.02
            // = 0.06 m.
            double crownRise  = roadW / 2.0 * (crossSlopePct / 100.0);
            // Shoulders fall at no less than 4 %, so a 2 % input gives 0.04, and totalRise = 0.06
            // + 0.04 × 1 = 0.10 m.
            double shldRise   = Math.Max(crossSlopePct, 4) / 100.0;
            double totalRise  = crownRise + shldRise * shldW;

            // Points in drawing units
            var pts = new List<(double x, double y)>
            {
                // Left shoulder outer edge
                (origin.X + (-halfTotal) * normFactor, origin.Y + 0),
                // Left carriageway edge
                (origin.X + (-roadW / 2.0) * normFactor, origin.Y + (totalRise - crownRise) * normFactor * vExagg),
                // Crown
                (origin.X + 0.0 * normFactor, origin.Y + totalRise * normFactor * vExagg),
                // Right carriageway edge
                (origin.X + (roadW / 2.0) * normFactor, origin.Y + (totalRise - crownRise) * normFactor * vExagg),
                // Right shoulder outer edge
                (origin.X + halfTotal * normFactor, origin.Y + 0),
            };

            // In that example the outer edges sit at origin height, the carriageway edges 0.04 ×
            // 10 = 0.4 m up and the crown 1.0 m up, each converted by normFactor. Only heights are
            // exaggerated; widths stay true.
            var plXsec = new Polyline();
            for (int i = 0; i < pts.Count; i++)
                plXsec.AddVertexAt(i, new Point2d(pts[i].x, pts[i].y), 0, 0, 0);
            plXsec.Layer = RoadXsecLayer;
            btr.AppendEntity(plXsec);
            tr.AddNewlyCreatedDBObject(plXsec, true);

            // Label
            var mt = new MText();
            mt.SetDatabaseDefaults();
            mt.Layer    = RoadXsecLayer;
            // The text height is 8 % of the road width in drawing units, but never under 0.5 m
            // converted. At 1 m per unit and width 6, that is max(0.48, 0.5) = 0.5.
            mt.TextHeight = Math.Max(roadWidthDu * 0.08, 0.5 / mPerDu);
            // The label sits three text heights below the profile origin.
            mt.Location = new Point3d(origin.X, origin.Y - mt.TextHeight * 3, 0);
            // \P is the MText paragraph break, which splits the label over two lines.
            mt.Contents = $"CROSS-SECTION (1:{(int)vExagg} V.E.)\\P" +
                          $"Road: {roadW:F1} m  |  Shoulder: {shldW:F1} m  |  Xslope: {crossSlopePct:F1}%";
            btr.AppendEntity(mt);
            tr.AddNewlyCreatedDBObject(mt, true);
        }

        /// <summary>
        /// Linear interpolation to find a point along a polyline at half the total
        /// arc-length. Used to position the cross-section strip under the road.
        /// </summary>
        private static (double x, double y) GetMidpoint(
            IReadOnlyList<(double x, double y)> pts, double totalLength)
        {
            // Worked example: points (0,0),(10,0),(10,10) with totalLength 20 give a target of 10.
            // The first segment reaches it with t = 1, returning (10,0).
            double targetLen = totalLength / 2.0;
            double accLen    = 0.0;

            for (int i = 0; i < pts.Count - 1; i++)
            {
                double dx = pts[i + 1].x - pts[i].x;
                double dy = pts[i + 1].y - pts[i].y;
                double segLen = Math.Sqrt(dx * dx + dy * dy);

                // A zero-length segment takes t = 0 to avoid dividing by zero.
                if (accLen + segLen >= targetLen)
                {
                    double t = segLen > 1e-9 ? (targetLen - accLen) / segLen : 0;
                    return (pts[i].x + t * dx, pts[i].y + t * dy);
                }
                accLen += segLen;
            }
            // Reached only when the segment lengths never add up to half of totalLength, in which
            // case the last vertex is returned.
            return pts[pts.Count - 1];
        }

        /// <summary>
        /// Adds a layer with the given ACI colour when no layer of that name exists, and otherwise
        /// leaves the existing layer and its colour unchanged. The table is upgraded to write only
        /// when a record must be added.
        /// </summary>
        private static void EnsureLayer(Transaction tr, Database db, string name, short colorIndex)
        {
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!lt.Has(name))
            {
                lt.UpgradeOpen();
                var lr = new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, colorIndex) };
                lt.Add(lr);
                tr.AddNewlyCreatedDBObject(lr, true);
            }
        }
    }
}
