using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Test1.Telemetry;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio
{
    /// <summary>
    /// LEAFGRADINGPAD, Equipment pad + grading cut/fill + embankment-toe polyline.
    ///
    /// Reads the Project-DTM (LEAFTOPO XRecord) grid via TrackerCommand.TryReadTerrainInterpolator,
    /// lets the engineer pick a pad rectangle (two corners, or an existing closed LWPolyline) and a
    /// target pad elevation, then:
    ///
    ///   - draws the pad as a closed LWPolyline on LEAF-GRADE-PAD, with per-pad XData
    ///     (the LEAF_GRADING_PAD fields) and a centred MText label.
    ///   - computes the embankment toe by <see cref="GradingPadCalculator"/>:
    ///         Uniform (default) -> reference terrain at the pad centre
    ///         PerEdge           -> edge-midpoint terrain per edge
    ///     and draws it on LEAF-GRADE-PAD-TOE; nothing is drawn if the toe run is zero.
    ///   - runs <see cref="GradingCalculator.ComputeFlat"/> over the pad and stores cut / fill / net
    ///     volume on the same XData. SKIPPED (pad still drawn) if no LEAFTOPO terrain is found,
    ///     cut/fill needs the terrain surface.
    ///
    /// Embankment model: ramp outward at a fixed slope H:1V (H per 1 V), started from the
    /// reference terrain.
    /// </summary>
    public class GradingPadCommand
    {
        internal const string PadLayer = "LEAF-GRADE-PAD"; // green, the pad footprint rectangle
        internal const string PadToeLayer = "LEAF-GRADE-PAD-TOE"; // orange, the embankment toe outline

        [CommandMethod("LEAFGRADINGPAD")]
        public void LeafGradingPadCommand()
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            using (Telemetry.BeginCommandScope("LEAFGRADINGPAD"))
            {
                try
                {
                    // 1. Persisted drawing elevation scale, so units agree command to command.
                    if (!TerrainUnitsPrompt.TryPromptMetersPerDrawingUnit(ed, out double currentM, false))
                        return; // nothing was computed

                    // Below 0.5 m per drawing unit the drawing is treated as feet, so 0.3048 gives
                    // "ft" and 1.0 gives "m". This label only affects prompts and messages; the
                    // arithmetic always goes through currentM.
                    string currentUnits = currentM < 0.5 ? "ft" : "m";

                    // 2. Pad rectangle: existing closed LWPolyline, or two-corner rubber-band box.
                    PromptEntityOptions pePad = new PromptEntityOptions("\nSelect pad rectangle LWPolyline (Enter = draw two corners): ");
                    pePad.SetRejectMessage("\nPlease select an LWPolyline.");
                    // exactMatch false lets Polyline subclasses through the filter; the cast below
                    // still needs a Polyline.
                    pePad.AddAllowedClass(typeof(Polyline), exactMatch: false);
                    // AllowNone turns Enter into PromptStatus.None, which drops to the two-corner
                    // branch. Any status other than Cancel or OK also ends up there.
                    pePad.AllowNone = true;

                    PromptEntityResult perPad = ed.GetEntity(pePad);
                    if (perPad.Status == PromptStatus.Cancel) return;

                    double minX, minY, maxX, maxY;
                    if (perPad.Status == PromptStatus.OK)
                    {
                        // Reuse an existing polyline's bounding box as the pad rectangle.
                        using (Transaction tr = db.TransactionManager.StartTransaction())
                        {
                            Polyline poly = tr.GetObject(perPad.ObjectId, OpenMode.ForRead) as Polyline;
                            // Fewer than 3 vertices cannot enclose an area. Returning here leaves
                            // the transaction uncommitted, which is harmless because it was opened
                            // read-only.
                            if (poly == null || poly.NumberOfVertices < 3)
                            {
                                ed.WriteMessage("\nNeed an LWPolyline with at least 3 vertices.");
                                return;
                            }
                            // The seeds are MaxValue and MinValue, so the first vertex always
                            // replaces them. Only the bounding box is kept: an L-shaped or rotated
                            // polyline becomes its axis-aligned enclosing rectangle.
                            minX = double.MaxValue;
                            minY = double.MaxValue;
                            maxX = double.MinValue;
                            maxY = double.MinValue;
                            for (int i = 0; i < poly.NumberOfVertices; i++)
                            {
                                Point2d v = poly.GetPoint2dAt(i);
                                minX = Math.Min(minX, v.X);
                                minY = Math.Min(minY, v.Y);
                                maxX = Math.Max(maxX, v.X);
                                maxY = Math.Max(maxY, v.Y);
                            }
                            tr.Commit();
                        }
                    }
                    else
                    {
                        // Rubber-band two-corner box.
                        PromptPointOptions pp1 = new PromptPointOptions("\nFirst corner of pad: ");
                        PromptPointResult pr1 = ed.GetPoint(pp1);
                        if (pr1.Status != PromptStatus.OK) return;

                        PromptCornerOptions pc = new PromptCornerOptions("\nOpposite corner of pad: ", pr1.Value);
                        PromptPointResult pr2 = ed.GetCorner(pc);
                        if (pr2.Status != PromptStatus.OK) return;

                        // The user may pick the corners in any order; min/max normalises them, so
                        // (10,20)-(0,5) gives x 0..10 and y 5..20.
                        minX = Math.Min(pr1.Value.X, pr2.Value.X);
                        minY = Math.Min(pr1.Value.Y, pr2.Value.Y);
                        maxX = Math.Max(pr1.Value.X, pr2.Value.X);
                        maxY = Math.Max(pr1.Value.Y, pr2.Value.Y);
                    }

                    // A zero or near-zero width or height would produce a pad with no area and a
                    // divide-by-size text height. The 1e-6 threshold is in drawing units, not
                    // metres.
                    if (maxX - minX < 1e-6 || maxY - minY < 1e-6)
                    {
                        ed.WriteMessage("\nDegenerate pad rectangle, aborting.");
                        return;
                    }

                    GradingPadCalculator.PadRectangle pad = new GradingPadCalculator.PadRectangle(minX, minY, maxX, maxY);

                    // 3. Terrain. Read-only over the drawing data.
                    TerrainGridInterpolator terrain = TrackerCommand.TryReadTerrainInterpolator(db, currentM);
                    bool terrainFound = terrain != null;
                    if (!terrainFound)
                    {
                        ed.WriteMessage("\nNote: no LEAFTOPO terrain found, embankment uses your entered reference elevation and cut/fill volumes are skipped. Run LEAFTOPO first.");
                    }

                    double cx = (minX + maxX) * 0.5;
                    double cy = (minY + maxY) * 0.5;

                    // 4. Pad elevation. Auto = terrain at the pad centre (lowest grid elevation if
                    //    that point has no value); Manual = entered finished-floor elevation.
                    //    Prompted in drawing units, converted to metres for the solver and XData.
                    double autoElevM = terrainFound ? terrain.InterpolateZ(cx, cy) ?? terrain.GetElevationRange().Item1 : 0.0;
                    double padElevM; // metres, internal

                    if (terrainFound)
                    {
                        PromptKeywordOptions pk = new PromptKeywordOptions(
                            $"\nTarget pad elevation [{currentUnits}] [Auto/Manual] <Auto>: ");
                        pk.Keywords.Add("Auto");
                        pk.Keywords.Add("Manual");
                        pk.AllowNone = true;
                        PromptResult pres = ed.GetKeywords(pk);
                        if (pres.Status == PromptStatus.Cancel) return;

                        // Enter (None) and "Auto" both mean automatic; only an explicit "Manual"
                        // keyword sets manual.
                        bool manual = !(pres.Status == PromptStatus.None || pres.StringResult.Equals("Auto", StringComparison.OrdinalIgnoreCase));
                        if (!manual)
                        {
                            padElevM = autoElevM;
                            // The value is the centre sample or the grid minimum, not a mean,
                            // whatever the message says.
                            ed.WriteMessage($"\nAuto pad elevation = mean terrain under pad = {padElevM / currentM:F2} {currentUnits} ({padElevM:F3} m)");
                        }
                        else
                        {
                            // The default is shown in drawing units, so autoElevM 30.48 m with
                            // 0.3048 m per unit shows 100.00 ft.
                            double padInitialDisplay = autoElevM / currentM;
                            PromptDoubleOptions pdo = new PromptDoubleOptions(
                                $"\nTarget pad elevation ({currentUnits}) <{padInitialDisplay:F2}>: ")
                            {
                                DefaultValue = padInitialDisplay
                            };
                            pdo.AllowNone = true;
                            pdo.AllowNegative = true;
                            PromptDoubleResult pdr = ed.GetDouble(pdo);
                            if (pdr.Status == PromptStatus.Cancel) return;
                            // GetDouble returns the default as None when Enter is pressed, so the
                            // default has to be applied here.
                            double freeDisplay = pdr.Status == PromptStatus.None ? pdo.DefaultValue : pdr.Value;
                            // The display value is converted back to metres: 100 ft × 0.3048 =
                            // 30.48 m.
                            padElevM = freeDisplay * currentM;
                        }
                    }
                    else
                    {
                        // No terrain: the prompt is the only place a pad elevation can come from.
                        PromptDoubleOptions pdo = new PromptDoubleOptions(
                            $"\nPad finished-floor elevation ({currentUnits}) <0.0>: ")
                        {
                            DefaultValue = 0.0
                        };
                        pdo.AllowNone = true;
                        pdo.AllowNegative = true;
                        PromptDoubleResult pdr = ed.GetDouble(pdo);
                        if (pdr.Status == PromptStatus.Cancel) return;
                        double freeDisplay = pdr.Status == PromptStatus.None ? pdo.DefaultValue : pdr.Value;
                        padElevM = freeDisplay * currentM;
                    }

                    // 5. Embankment slope H:1V (H per 1 V), 0 = vertical face (toe at rim).
                    const double defaultSlopeRatioH = 2.0;
                    PromptDoubleOptions psr = new PromptDoubleOptions($"\nEmbankment slope ratio H:V (H per 1 V, 0=vertical) <{defaultSlopeRatioH:F1}>: ")
                    {
                        DefaultValue = defaultSlopeRatioH
                    };
                    psr.AllowNone = true;
                    // Negative ratios are refused, so slopeRatioH is never below 0. Zero is
                    // allowed and means a vertical face.
                    psr.AllowNegative = false;
                    psr.AllowZero = true;
                    PromptDoubleResult psrRes = ed.GetDouble(psr);
                    if (psrRes.Status == PromptStatus.Cancel) return;
                    double slopeRatioH = psrRes.Status == PromptStatus.None ? psr.DefaultValue : psrRes.Value;

                    // 5b. Embankment mode: Uniform (default) uses one reference terrain for the whole
                    //    pad; PerEdge uses each edge's midpoint terrain. Only prompted with terrain.
                    bool perEdge = false;
                    if (terrainFound)
                    {
                        PromptKeywordOptions pkm = new PromptKeywordOptions("\nEmbankment mode [Uniform/PerEdge] <Uniform>: ");
                        pkm.Keywords.Add("Uniform");
                        pkm.Keywords.Add("PerEdge");
                        pkm.AllowNone = true;
                        PromptResult pm = ed.GetKeywords(pkm);
                        if (pm.Status == PromptStatus.Cancel) return;
                        // Enter (None) keeps Uniform; only an explicit PerEdge keyword switches
                        // mode. Without terrain, perEdge stays false.
                        perEdge = pm.Status == PromptStatus.OK && pm.StringResult.Equals("PerEdge", StringComparison.OrdinalIgnoreCase);
                    }

                    // 6. Build the pad polyline, toe polyline, MText, per-pad XData, and cut/fill.
                    GradingPadCalculator.EmbankmentToes toes = BuildPad(db, pad, padElevM, autoElevM, terrain, slopeRatioH, perEdge, currentM, out CutFillResult cf);

                    // 7. Echo what was created.
                    ed.WriteMessage("\nLEAFGRADINGPAD, equipment pad created:");
                    ed.WriteMessage($"\n  Pad        : {maxX - minX:F2} x {maxY - minY:F2} {currentUnits}"
                        + $"  @ {padElevM / currentM:F2} {currentUnits} ({padElevM:F3} m)");
                    ed.WriteMessage($"\n  Embankment : {slopeRatioH:F1}H:1V {(perEdge ? "per-edge" : "uniform")}, toe run {toes.HorizontalRunM:F2} m");
                    if (cf != null)
                    {
                        ed.WriteMessage($"\n  Cut/Fill   : cut {cf.CutVolumeM3:F1} m3, fill {cf.FillVolumeM3:F1} m3"
                            + $", net {cf.NetVolumeM3:F1} m3 ({cf.SampleCount} cells)");
                    }
                    else
                    {
                        ed.WriteMessage("\n  Cut/Fill   : (run LEAFTOPO first to compute volumes)");
                    }
                    ed.WriteMessage("\n  Layers     : LEAF-GRADE-PAD (pad) + LEAF-GRADE-PAD-TOE (toe); per-pad XData under LEAF_GRADING_PAD.");

                    Telemetry.TrackEvent("LEAFGRADINGPAD", new Dictionary<string, string>
                    {
                        ["command_status"] = "Succeeded",
                        ["count_cut_m3"] = cf != null ? ((int)cf.CutVolumeM3).ToString() : "0",
                        ["count_fill_m3"] = cf != null ? ((int)cf.FillVolumeM3).ToString() : "0"
                    });
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage("\nLEAFGRADINGPAD error: " + ex.Message);
                    Telemetry.TrackEvent("LEAFGRADINGPAD", new Dictionary<string, string>
                    {
                        ["command_status"] = "Failed"
                    });
                }
            }
        }

        /// <summary>
        /// Draws the pad polyline + toe polyline + MText and writes XData for one pad.
        /// XData record is emitted unconditionally; cutFill nullable, a run with no terrain
        /// still stamps the target elevation and embankment slope.
        /// </summary>
        /// <param name="perEdge">Uniform vs PerEdge embankment mode (edge-midpoint terrain reference)</param>
        private static GradingPadCalculator.EmbankmentToes BuildPad(Database db,
            GradingPadCalculator.PadRectangle pad,
            double padElevM,
            double referenceTerrainM,
            TerrainGridInterpolator terrain,
            double slopeRatioH,
            bool perEdge,
            double metersPerUnit,
            out CutFillResult cutFill)
        {
            // PerEdge needs a terrain surface; when terrain is null this falls back to the uniform
            // solver even if perEdge is true.
            GradingPadCalculator.EmbankmentToes toes =
                perEdge && terrain != null
                    ? GradingPadCalculator.ComputeEmbankmentToesPerEdge(pad, padElevM, terrain, slopeRatioH, metersPerUnit)
                    : GradingPadCalculator.ComputeEmbankmentToes(pad, padElevM, referenceTerrainM, slopeRatioH, metersPerUnit);

            // Cut/fill needs the terrain surface, skip entirely without terrain (pad still drawn).
            cutFill = null;
            if (terrain != null)
            {
                List<(double x, double y)> corners = new List<(double x, double y)>(pad.Corners());
                // Sampling uses 1/50 of the terrain grid width, but never less than 1 drawing
                // unit. For example, a 30-unit-wide grid gives max(0.6, 1) = 1.
                double sampleStep = Math.Max((terrain.DrawingXMax - terrain.DrawingXMin) / 50.0, 1.0);
                // Volumes are computed before the transaction opens, so a calculator exception
                // leaves the drawing untouched.
                cutFill = GradingCalculator.ComputeFlat(terrain, padElevM, corners, metersPerUnit, sampleStep);
            }

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Entities go to the current space (model or paper), not always model space.
                BlockTableRecord ms = tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                EnsureLayer(tr, db, PadLayer, colorIndex: 3);     // 3 = green
                EnsureLayer(tr, db, PadToeLayer, colorIndex: 30); // 30 = orange

                // Pad footprint polyline, constant 0 width.
                (double x, double y)[] corners = pad.Corners();
                Polyline padPoly = new Polyline();
                for (int i = 0; i < corners.Length; i++)
                {
                    padPoly.AddVertexAt(i, new Point2d(corners[i].x, corners[i].y), 0, 0, 0);
                }
                padPoly.Closed = true;
                padPoly.Layer = PadLayer;
                ms.AppendEntity(padPoly);
                tr.AddNewlyCreatedDBObject(padPoly, true);

                // Embankment toe polyline, one closed polyline through the toe corners.
                // A zero-run toe (flat terrain at pad elevation) draws nothing, the pad polyline
                // already coincides with it.
                if (toes.HorizontalRunM > 1e-9 && toes.CornersDu != null && toes.CornersDu.Length >= 3)
                {
                    Polyline togglePoly = new Polyline();
                    for (int i = 0; i < toes.CornersDu.Length; i++)
                    {
                        togglePoly.AddVertexAt(i, new Point2d(toes.CornersDu[i].dX, toes.CornersDu[i].dY), 0, 0, 0);
                    }
                    togglePoly.Closed = true;
                    togglePoly.Layer = PadToeLayer;
                    ms.AppendEntity(togglePoly);
                    tr.AddNewlyCreatedDBObject(togglePoly, true);
                }

                // MText label at the pad rectangle centre.
                double padCenterX = (pad.MinX + pad.MaxX) * 0.5;
                double padCenterY = (pad.MinY + pad.MaxY) * 0.5;
                // The text height is 5% of the mean pad side, with a floor of 0.5 m expressed in
                // drawing units. A 10×6 pad gives max(0.4, 0.5) = 0.5; in feet the floor is
                // 0.5/0.3048 ≈ 1.64.
                double textHeight = Math.Max(((pad.MaxX - pad.MinX) + (pad.MaxY - pad.MinY)) / 2.0 * 0.05, 0.5 / metersPerUnit);
                string units = metersPerUnit < 0.5 ? "ft" : "m";
                MText label = new MText();
                label.SetDatabaseDefaults();
                label.Layer = PadLayer;
                label.TextHeight = textHeight;
                label.Location = new Point3d(padCenterX, padCenterY, 0.0);
                label.Contents = $"GRADE PAD\\P{padElevM / metersPerUnit:F2} {units}";
                ms.AppendEntity(label);
                tr.AddNewlyCreatedDBObject(label, true);

                // Per-pad XData under LEAF_GRADING_PAD, embedded on the pad polyline.
                RegAppTable rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
                // The RegApp must be registered in this transaction before XData that names it is
                // assigned below.
                if (!rat.Has("LEAF_GRADING_PAD"))
                {
                    rat.UpgradeOpen();
                    RegAppTableRecord regApp = new RegAppTableRecord { Name = "LEAF_GRADING_PAD" };
                    rat.Add(regApp);
                    tr.AddNewlyCreatedDBObject(regApp, true);
                }

                GradingPadXDataFields fields = new GradingPadXDataFields
                {
                    SchemaVersion = 1,
                    TargetElevM = padElevM,
                    EmbankmentSlopeH = slopeRatioH,
                    EmbankmentMode = perEdge && terrain != null ? "per_edge" : "uniform",
                    CutM3 = cutFill?.CutVolumeM3 ?? 0.0,
                    FillM3 = cutFill?.FillVolumeM3 ?? 0.0,
                    NetM3 = cutFill?.NetVolumeM3 ?? 0.0,
                };
                // The first XData item must be the RegApp name; each encoded field follows as an
                // ASCII string.
                List<TypedValue> tvs = new List<TypedValue> { new TypedValue((int)DxfCode.ExtendedDataRegAppName, "LEAF_GRADING_PAD") };
                foreach (string s in GradingPadXData.Encode(fields)) tvs.Add(new TypedValue((int)DxfCode.ExtendedDataAsciiString, s));
                // Assigning XData replaces any XData on this newly created polyline. Only the pad
                // polyline carries the record, not the toe or the label.
                padPoly.XData = new ResultBuffer(tvs.ToArray());

                tr.Commit();
            }

            // The pad elevation persists as the last-used grading elevation default.
            var grProps = new DrawingProperties();
            grProps.Default.GradingMode = GradingMode.Slope;
            grProps.Default.GradingElevationM = padElevM;
            grProps.Save();

            return toes;
        }


        /// <summary>
        /// LEAFGRADINGPADHARNESS, headless-test only. Skips every editor prompt and builds one
        /// representative 10 x 6 pad, 1.0 m above the terrain at its centre (or at 1.0 m without terrain).
        /// </summary>
        [CommandMethod("LEAFGRADINGPADHARNESS")]
        public void LeafGradingPadHarnessCommand()
        {
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            using (Telemetry.BeginCommandScope("LEAFGRADINGPADHARNESS"))
            {
                try
                {
                    GradingPadCalculator.PadRectangle pad = new GradingPadCalculator.PadRectangle(0, 0, 10, 6);
                    TerrainGridInterpolator terrain = TrackerCommand.TryReadTerrainInterpolator(db, 1.0);
                    // The pad sits 1.0 m above the terrain at its centre (5,3), with metres per
                    // unit fixed at 1.0. With no terrain, the pad elevation is 1.0 m.
                    double padElevM = (terrain?.InterpolateZ(5.0, 3.0) ?? 0.0) + 1.0;
                    CutFillResult cutFill;
                    // The reference terrain is that same centre sample, so the uniform toe height
                    // delta is always 1.0 m whenever terrain is present.
                    GradingPadCalculator.EmbankmentToes toes = BuildPad(db, pad, padElevM, terrain?.InterpolateZ(5.0, 3.0) ?? 0.0, terrain, 2.0, false, 1.0, out cutFill);

                    ed.WriteMessage($"\nLEAFGRADINGPADHARNESS: pad 10x6 m @ {padElevM:F2} m, "
                        + $"toe run {toes.HorizontalRunM:F2} m"
                        + (cutFill != null ? $", net {cutFill.NetVolumeM3:F1} m3" : ", no-terrain")
                        + ". Drawn on LEAF-GRADE-PAD/LEAF-GRADE-PAD-TOE.");

                    Telemetry.TrackEvent("LEAFGRADINGPADHARNESS", new Dictionary<string, string>
                    {
                        ["command_status"] = "Succeeded"
                    });
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage("\nLEAFGRADINGPADHARNESS error: " + ex.Message);
                    Telemetry.TrackEvent("LEAFGRADINGPADHARNESS", new Dictionary<string, string>
                    {
                        ["command_status"] = "Failed"
                    });
                }
            }
        }

        private static void EnsureLayer(Transaction tr, Database db, string name, short colorIndex)
        {
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // An existing layer is left as is, including its colour.
            if (lt.Has(name)) return;
            lt.UpgradeOpen();
            LayerTableRecord rec = new LayerTableRecord
            {
                Name = name,
                Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex)
            };
            lt.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }
    }
}
