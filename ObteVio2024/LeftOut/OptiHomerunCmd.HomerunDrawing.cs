/*
 * Draws a computed home-run solution into model space and clears earlier runs first. DrawSolution
 * inserts junction vertices, then calls EraseExistingHomeruns, which commits its own transaction,
 * and only then opens a second transaction to add one polyline per trunk with cable XData and
 * optional DC sizing, plus debug labels. The erase scope depends on mSingleInverterNumber: if it
 * resolves to an inverter handle, only polylines whose LEAF XData targets that handle are erased;
 * otherwise every polyline on the collected layers goes and the utility cable route store is
 * cleared. Both transactions report exceptions to the editor instead of rethrowing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using ObteVio.CableSizing;
using ObteVio.LightweightCabling;
using ObteVio.CombinerPlacement;
using ObteVio.ProjectSummaryLive;

namespace ObteVio
{
    public partial class OptiHomerunCmd : AcadCommandBase
    {
        /// <summary>
        /// A weighted two-point guide segment tagged with the layer it came from, for utility
        /// preview routing.
        /// </summary>
        private sealed class UtilityPreviewGuideSegment
        {
            public Point2d A;
            public Point2d B;
            public double Weight;
            public string Layer;
        }

        /// <summary>
        /// Counters and a layer summary describing how utility preview routes were built.
        /// </summary>
        private sealed class UtilityPreviewPathStats
        {
            public int GuideSegments;
            public int GuidedRoutes;
            public int FallbackRoutes;
            public string GuideLayerSummary;
        }

        /// <summary>
        /// An interval from Start to End at a given Offset, with direction components Ux and Uy and
        /// a Count.
        /// </summary>
        private sealed class UtilityPreviewLineInterval
        {
            public double Start;
            public double End;
            public double Offset;
            public double Ux;
            public double Uy;
            public int Count;
        }

        private sealed class UtilityPreviewStackEvent
        {
            public double Position;
            public int Delta;
        }

        /// <summary>
        /// A straight segment from A to B with a Count of the runs merged into it.
        /// </summary>
        private sealed class UtilityPreviewMergedSegment
        {
            public Point2d A;
            public Point2d B;
            public int Count;
        }

        private sealed class UtilityPreviewDrawStats
        {
            public int SharedSegments;
            public int OriginSegments;
            /// <summary>
            /// Computed on each read from the two stored counters, so it never drifts from them.
            /// </summary>
            public int TotalSegments => SharedSegments + OriginSegments;
        }

        /// <summary>
        /// The order of steps is fixed: vertices first, then the erase, which is committed before
        /// the drawing transaction opens, so new trunks are never erased by the same call.
        /// </summary>
        private void DrawSolution()
        {
            // Insert junction vertices before erasing and drawing.
            InsertJunctionVertices();

            // Erase any existing home-run entities before drawing new ones
            EraseExistingHomeruns();

            using (mDoc.LockDocument())
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                // If any step throws, Commit is skipped and disposing the transaction discards
                // every trunk and label added so far; the method still returns normally after
                // writing the message.
                try
                {
                    // Runs before any XData is attached to the new polylines below.
                    RegisterApp(mDb);
                    // Only the trunk layer id is kept for drawing; the branch layer is just
                    // ensured to exist here.
                    ObjectId trunkId = GetLayer(mDb, mTrunkLayerName, 4);
                    GetLayer(mDb, mBranchLayerName, 2);

                    BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    // Stored in mModelSpace because AddPolyline appends to it, so this must be set
                    // before any trunk is drawn.
                    mModelSpace = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                    // Draw trunk segments (one per inverter-string)
                    foreach (var trunk in mSolution.Trunks)
                    {
                        var pts = trunk.Points;
                        var ep = trunk.EndpointData;
                        // Trunks with fewer than two points or no endpoint data produce no
                        // polyline and no XData.
                        if (pts.Count < 2 || ep == null) continue;

                        // Colour follows the layer.
                        var pl = AddPolyline(tr, pts, trunkId, 256, false);
                        // Stays empty when the inverter number is not in the dictionary or its
                        // list is empty; only the first entry's handle is used.
                        string invHandle = "";
                        if (mInverterDictionary.ContainsKey(ep.InverterNumber))
                        {
                            var invList = mInverterDictionary[ep.InverterNumber];
                            if (invList != null && invList.Count > 0)
                                invHandle = invList[0].mHandle;
                        }
                        // The endpoint flag chooses between the HomeRunStart and HomeRunEnd cable
                        // types.
                        var cable = new CableXData(
                            ep.IsStartHomerun ? AppConstants.HomeRunStart : AppConstants.HomeRunEnd,
                            ep.Circuit, ep.StringHandle, invHandle, ep.CircuitTextHandle);
                        double lenMeters = pl.Length / UtilityPreviewMergeEndpointToleranceDu;
                        // When CableSizingRefused returns true, the cable is written without gauge
                        // or length.
                        if (!CableSizingRefused())
                            cable.SetSizing(SelectDcWireGauge(lenMeters), lenMeters);
                        // Polylines whose cable data is not valid get no XData, so a later
                        // single-inverter erase, which matches on that XData, leaves them in
                        // place.
                        if (cable.mValid)
                            pl.XData = cable.BuildResultBuffer();
                    }

                    // Debug overlays: labels, only drawn when the router runs in debug mode.
                    if (mRouter.DebugMode && mRouter.DebugLabels != null)
                    {
                        // The same layer name EraseExistingHomeruns clears, so labels from a
                        // previous debug run are removed on redraw.
                        ObjectId debugLayerId = GetLayer(mDb, "HOMERUN-DEBUG", 1);
                        foreach (var (p, text) in mRouter.DebugLabels)
                        {
                            var dbText = new DBText();
                            dbText.SetDatabaseDefaults();
                            dbText.LayerId = debugLayerId;
                            dbText.Position = new Point3d(p.X, p.Y, 0);
                            dbText.Height = VisualSize(ModuleVisualElement.HomeRunDebugLabel);
                            dbText.TextString = text;
                            // With centred alignment AutoCAD places the text by AlignmentPoint
                            // rather than Position, which is why both are set to the same point.
                            dbText.HorizontalMode = TextHorizontalMode.TextCenter;
                            dbText.VerticalMode = TextVerticalMode.TextVerticalMid;
                            dbText.AlignmentPoint = new Point3d(p.X, p.Y, 0);
                            mModelSpace.AppendEntity(dbText);
                            tr.AddNewlyCreatedDBObject(dbText, true);
                        }
                    }

                    tr.Commit();
                }
                catch (System.Exception ex)
                {
                    mDoc.Editor.WriteMessage("\nError drawing solution: " + ex.Message);
                }
            }
        }

        private void EraseExistingHomeruns()
        {
            using (mDoc.LockDocument())
            using (Transaction tr = mDb.TransactionManager.StartTransaction())
            {
                try
                {
                    LayerTable lt = tr.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable;
                    BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                    BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                    // Stays null for a full redraw, which selects the erase-everything branch
                    // below.
                    string targetInverterHandle = null;
                    if (mSingleInverterNumber.HasValue && mInverterDictionary.ContainsKey(mSingleInverterNumber.Value))
                    {
                        var invList = mInverterDictionary[mSingleInverterNumber.Value];
                        if (invList != null && invList.Count > 0)
                            targetInverterHandle = invList[0].mHandle;
                    }

                    var layersToErase = new List<ObjectId>();
                    if (lt.Has(mTrunkLayerName)) layersToErase.Add(lt[mTrunkLayerName]);
                    if (lt.Has(mBranchLayerName)) layersToErase.Add(lt[mBranchLayerName]);
                    // Branch circuits live on an independently configurable home-run layer,
                    // which may be none of the above. Without this a redraw erases only
                    // a subset of the previous runs and stale cables stay.
                    string homeRunLayerSetting = mDrawingProperties.Default.HomeRunLayer;
                    // Layer "0" is excluded in any case so a home-run setting pointing at the
                    // default layer cannot erase unrelated polylines.
                    if (!string.IsNullOrEmpty(homeRunLayerSetting) && lt.Has(homeRunLayerSetting)
                        && !homeRunLayerSetting.Equals("0", System.StringComparison.OrdinalIgnoreCase))
                        layersToErase.Add(lt[homeRunLayerSetting]);
                    // Check legacy/existing layers as well
                    if (lt.Has("HOMERUN") && !layersToErase.Contains(lt["HOMERUN"])) layersToErase.Add(lt["HOMERUN"]);
                    if (lt.Has("HomeRun") && !layersToErase.Contains(lt["HomeRun"])) layersToErase.Add(lt["HomeRun"]);
                    if (lt.Has("HOMERUN-DEBUG")) layersToErase.Add(lt["HOMERUN-DEBUG"]);
                    if (lt.Has(UtilityHomerunPreviewLayer) && !layersToErase.Contains(lt[UtilityHomerunPreviewLayer])) layersToErase.Add(lt[UtilityHomerunPreviewLayer]);

                    int erased = 0;
                    // Every model-space entity is opened for read; only matches are upgraded to
                    // write.
                    foreach (ObjectId objId in ms)
                    {
                        Entity ent = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                        if (ent == null) continue;

                        // Only polylines are erased by layer; other entity types on these layers
                        // stay, except debug-layer text handled below.
                        if (ent is Polyline pl && layersToErase.Contains(ent.LayerId))
                        {
                            if (targetInverterHandle != null)
                            {
                                // In single-inverter mode a polyline without LEAF XData is never
                                // erased.
                                ResultBuffer rb = pl.GetXDataForApplication("LEAF");
                                if (rb != null)
                                {
                                    var cable = new CableXData(rb);
                                    // The handle comparison ignores case, so handles differing
                                    // only in letter case still match.
                                    if (cable.mValid && cable.mToHandle != null && cable.mToHandle.Equals(targetInverterHandle, System.StringComparison.OrdinalIgnoreCase))
                                    {
                                        pl.UpgradeOpen();
                                        pl.Erase();
                                        erased++;
                                    }
                                    // Disposed whether or not the polyline was erased.
                                    rb.Dispose();
                                }
                            }
                            else
                            {
                                pl.UpgradeOpen();
                                pl.Erase();
                                erased++;
                            }
                        }
                        else if (ent is DBText && lt.Has("HOMERUN-DEBUG") && ent.LayerId == lt["HOMERUN-DEBUG"])
                        {
                            // Debug labels are erased even in single-inverter mode, since this
                            // branch ignores the target handle.
                            ent.UpgradeOpen();
                            ent.Erase();
                            erased++;
                        }
                    }
                    tr.Commit();
                    // Nothing is printed when no entity matched.
                    if (erased > 0)
                        mDoc.Editor.WriteMessage($"\nErased {erased} existing homerun entities{(targetInverterHandle != null ? $" for inverter {mSingleInverterNumber}" : "")}.");

                    // Full-design redraw starts from a clean slate; single-inverter
                    // redraws keep unrelated records.
                    if (targetInverterHandle == null)
                        UtilityCableRouteStore.Clear(mDb);
                }
                catch (System.Exception ex)
                {
                    // An erase failure is only a warning; DrawSolution still goes on to draw, so
                    // old and new runs can coexist.
                    mDoc.Editor.WriteMessage("\nWarning: Could not erase existing homeruns: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Vertices are added with zero bulge and width, then ConstantWidth sets one width for the
        /// whole polyline; the entity is appended to mModelSpace, which must already be open for
        /// write in the same transaction.
        /// </summary>
        private Autodesk.AutoCAD.DatabaseServices.Polyline AddPolyline(Transaction tr, List<Point2d> pts, ObjectId layId, int col, bool closed)
        {
            var pl = new Autodesk.AutoCAD.DatabaseServices.Polyline();
            pl.SetDatabaseDefaults();
            pl.ColorIndex = col;
            pl.LayerId = layId;
            for (int i = 0; i < pts.Count; i++)
                pl.AddVertexAt(i, pts[i], 0, 0, 0);
            pl.Closed = closed;
            pl.ConstantWidth = VisualSize(ModuleVisualElement.HomeRunCableWidth);
            mModelSpace.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
            return pl;
        }

        /// <summary>
        /// Forwards the length unchanged to SelectDcWireGauge.
        /// </summary>
        private string DcGaugeForLength(double length)
        {
            return SelectDcWireGauge(length);
        }
    }
}
