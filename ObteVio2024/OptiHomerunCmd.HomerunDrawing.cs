/*
 * Turns the routed homerun solution into AutoCAD drawing entities. DrawSolution first splits
 * trunks wherever they pass through another trunk vertex, using InsertJunctionVertices and the
 * point and segment helpers. It then erases earlier homerun output in its own committed
 * transaction. Next it opens a second transaction that draws one polyline per trunk, tagged with
 * cable XData and optional wire sizing, plus red debug labels when the router is in debug mode.
 * The remaining helpers read live inverter and string positions from the drawing, and the small
 * nested classes are plain data holders for the utility preview.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;
using Autodesk.Windows;

using acApp = Autodesk.AutoCAD.ApplicationServices.Application;

using ObteVio.CableSizing;
using ObteVio.CombinerPlacement;
using ObteVio.LightweightCabling;
using ObteVio;

using static ObteVio.AcadCommandBase;

namespace ObteVio {
    public partial class OptiHomerunCmd : AcadCommandBase {

        private sealed class UtilityPreviewGuideSegment {
            public Point2d A;
            public Point2d B;
            public double Weight;
            public string Layer;
        }

        private sealed class UtilityPreviewPathStats {
            public int GuideSegments;
            public int GuidedRoutes;
            public int FallbackRoutes;
            public string GuideLayerSummary;
        }

        private sealed class UtilityPreviewLineInterval {
            public double Start;
            public double End;
            public double Offset;
            public double Ux;
            public double Uy;
            public int Count;
        }

        private sealed class UtilityPreviewStackEvent {
            public double Position;
            public int Delta;
        }

        private sealed class UtilityPreviewMergedSegment {
            public Point2d A;
            public Point2d B;
            public int Count;
        }

        private sealed class UtilityPreviewDrawStats {
            public int SharedSegments;
            public int OriginSegments;
            /// <summary>
            /// Derived, not stored: 3 shared plus 5 origin segments reports 8.
            /// </summary>
            public int TotalSegments => SharedSegments + OriginSegments;
        }

        /// <summary>
        /// Returns the inverter's position, checking the memo dictionary first. On a miss it reads
        /// the block reference's live position and caches it. If the id does not open as a
        /// BlockReference or any exception is thrown, it falls back to the stored insertion point,
        /// and that fallback is not cached. When mInverterPositionMemo is null, nothing is cached
        /// and every call reads the drawing again.
        /// </summary>
        private Point2d GetCurrentInverterPosition(Transaction tr, Inverter inverter) {
            if (mInverterPositionMemo != null
                && mInverterPositionMemo.TryGetValue(inverter.mId, out Point2d memoized)) {
                return memoized;
            }
            try {
                BlockReference br = tr.GetObject(inverter.mId, OpenMode.ForRead) as BlockReference;
                if (br != null) {
                    Point2d live = br.Position.as2d();
                    if (mInverterPositionMemo != null)
                        mInverterPositionMemo[inverter.mId] = live;
                    return live;
                }
            } catch { }
            return inverter.mInsertPt;
        }

        /// <summary>
        /// Resolves a string handle to its current 2D position, whether it is a block reference or
        /// a plain DBPoint. It returns null when the handle resolves to ObjectId.Null or to any
        /// other entity type, so callers must handle a missing endpoint.
        /// </summary>
        private Point2d? GetStringEndpoint(Transaction tr, string handle) {
            ObjectId id = AcadCommandBaseCore.GetObjectIdFromHandle(mDb, handle);
            if (id != ObjectId.Null) {
                BlockReference br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                if (br != null) return br.Position.as2d();
                DBPoint dp = tr.GetObject(id, OpenMode.ForRead) as DBPoint;
                if (dp != null) return dp.Position.as2d();
            }
            return null;
        }

        /// <summary>
        /// Mutates mSolution in place. Every trunk vertex from every trunk, including the trunk's
        /// own, is quantized to a 5-unit grid, so near-duplicates collapse to one candidate. Each
        /// grid point that lies along a segment, away from that segment's ends, is then inserted
        /// into it. This gives trunks that meet mid-segment a shared vertex there.
        /// </summary>
        private void InsertJunctionVertices() {
            // Find all unique vertices in mSolution
            HashSet<(int x, int y)> allVertices = new HashSet<(int x, int y)>();
            foreach (TrunkSegment trunk in mSolution.Trunks) {
                foreach (Point2d pt in trunk.Points) {
                    // Grid key by rounding: a vertex at (103, 52) becomes (21, 10), which is
                    // rebuilt below as (105, 50). Inserted points therefore come from the grid,
                    // not from the exact original vertex.
                    allVertices.Add(((int)Math.Round(pt.X / 5), (int)Math.Round(pt.Y / 5)));
                }
            }

            // For each trunk, check if any segment crosses a vertex and insert it
            foreach (TrunkSegment trunk in mSolution.Trunks) {
                List<Point2d> pts = trunk.Points;
                List<Point2d> newPts = new List<Point2d>();

                // A trunk with fewer than two points never enters this loop. Its single point, if
                // any, is re-added after the loop, and an empty list stays empty.
                for (int i = 0; i < pts.Count - 1; i++) {
                    Point2d segStart = pts[i];
                    Point2d segEnd = pts[i + 1];

                    newPts.Add(segStart);

                    // Find vertices on this segment
                    List<Point2d> verticesOnSeg = new List<Point2d>();
                    foreach (var v in allVertices) {
                        Point2d vPt = new Point2d(v.x * 5, v.y * 5);
                        // Exclude endpoints of the segment
                        if (vPt.GetDistanceTo(segStart) < 10 || vPt.GetDistanceTo(segEnd) < 10)
                            continue;

                        // Candidates within 10 units of either segment end were skipped just
                        // above, so a segment's own endpoints and vertices already next to them
                        // are never inserted twice.
                        if (PointOnSegment(vPt, segStart, segEnd, 5.0)) {
                            verticesOnSeg.Add(vPt);
                        }
                    }

                    // Sort by distance from segStart for ordered insertion
                    verticesOnSeg = verticesOnSeg.OrderBy(p => p.GetDistanceTo(segStart)).ToList();

                    foreach (Point2d v in verticesOnSeg) {
                        // The grid point is projected onto the segment so that adding it leaves
                        // the trunk's line straight. A projected point within 5 units of the
                        // previously added point is dropped to avoid near-zero-length pieces.
                        Point2d snapped = SnapToSegment(v, segStart, segEnd);
                        // Avoid duplicating points that are already in newPts
                        if (newPts.Count == 0 || snapped.GetDistanceTo(newPts[newPts.Count - 1]) > 5.0) {
                            newPts.Add(snapped);
                        }
                    }
                }

                // The loop only adds each segment's start, so the final vertex has to be appended
                // here.
                if (pts.Count > 0) newPts.Add(pts[pts.Count - 1]);
                trunk.Points = newPts;
            }
        }

        /// <summary>
        /// Accepts points within twice the tolerance of the segment, not just the tolerance itself.
        /// With tolerance 5, segment (0,0)-(100,0) and point (50,8): the distance is 8, which is no
        /// more than 10. The point is then about 50.6 from each end, both under the length of 100,
        /// so it returns true. The endpoint-distance test rejects points that project past either
        /// end.
        /// </summary>
        private bool PointOnSegment(Point2d pt, Point2d segStart, Point2d segEnd, double tolerance) {
            double dist = DistanceToSegment(pt, segStart, segEnd);
            if (dist > tolerance * 2.0) return false;

            double totalLen = segStart.GetDistanceTo(segEnd);
            double dS = pt.GetDistanceTo(segStart);
            double dE = pt.GetDistanceTo(segEnd);

            return dS < totalLen && dE < totalLen;
        }

        /// <summary>
        /// Projects the point onto the infinite line as parameter t and clamps t to [0, 1], so
        /// points beyond an end measure to that end. A segment shorter than about 0.03 units (lenSq
        /// &lt; 1e-3) is treated as a single point to avoid dividing by near zero.
        /// </summary>
        private double DistanceToSegment(Point2d pt, Point2d segStart, Point2d segEnd) {
            double dx = segEnd.X - segStart.X;
            double dy = segEnd.Y - segStart.Y;
            double lenSq = dx * dx + dy * dy;
            if (lenSq < 1e-3) return pt.GetDistanceTo(segStart);

            double t = ((pt.X - segStart.X) * dx + (pt.Y - segStart.Y) * dy) / lenSq;
            t = Math.Max(0, Math.Min(1, t));

            Point2d closest = new Point2d(segStart.X + t * dx, segStart.Y + t * dy);
            return pt.GetDistanceTo(closest);
        }

        /// <summary>
        /// Uses the same clamped projection as DistanceToSegment but returns the foot point. For
        /// example, (50,8) on (0,0)-(100,0) gives t = 0.5 and returns (50,0). A degenerate segment
        /// returns its start point.
        /// </summary>
        private Point2d SnapToSegment(Point2d pt, Point2d segStart, Point2d segEnd) {
            double dx = segEnd.X - segStart.X;
            double dy = segEnd.Y - segStart.Y;
            double lenSq = dx * dx + dy * dy;
            if (lenSq < 1e-3) return segStart;

            double t = ((pt.X - segStart.X) * dx + (pt.Y - segStart.Y) * dy) / lenSq;
            t = Math.Max(0, Math.Min(1, t));

            return new Point2d(segStart.X + t * dx, segStart.Y + t * dy);
        }

        /// <summary>
        /// The order matters. Junction insertion must run before drawing so the new vertices appear
        /// in the polylines. Erasing runs and commits in its own transaction, so old homeruns stay
        /// erased even if the drawing transaction below fails.
        /// </summary>
        private void DrawSolution() {
            // Insert a vertex wherever a trunk passes through another trunk's vertex.
            InsertJunctionVertices();
            
            // Erase existing homerun entities before drawing new ones
            EraseExistingHomeruns();
            
            using (mDoc.LockDocument()) {
                using (Transaction tr = mDb.TransactionManager.StartTransaction()) {
                    try {
                        RegisterApp(mDb);

                        ObjectId layId = GetLayer(mDb, mTrunkLayerName, 4); // Cyan Trunks
                        GetLayer(mDb, mBranchLayerName, 2); // Yellow Stubs
                        
                        BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                        // mModelSpace is opened for write inside this transaction because
                        // AddPolyline appends to it. That helper is only valid while this
                        // transaction is active.
                        mModelSpace = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                        foreach (TrunkSegment trunk in mSolution.Trunks) {
                            // Trunks with fewer than two points or without endpoint data are
                            // skipped entirely, so no entity or XData is produced for them.
                            if (trunk.Points.Count >= 2 && trunk.EndpointData != null) {
                                Polyline pl = AddPolyline(tr, trunk.Points, layId, 256, false); // 256 = BYLAYER
                                
                                // Look up inverter handle from inverter number
                                string inverterHandle = "";
                                // Only the first inverter listed under this number supplies the
                                // handle. When the number is absent or its list is empty, the
                                // XData carries an empty inverter handle.
                                if (mInverterDictionary.ContainsKey(trunk.EndpointData.InverterNumber)) {
                                    List<Inverter> inverters = mInverterDictionary[trunk.EndpointData.InverterNumber];
                                    if (inverters != null && inverters.Count > 0) {
                                        inverterHandle = inverters[0].mHandle;
                                    }
                                }
                                
                                CableXData xData = new CableXData(
                                    trunk.EndpointData.IsStartHomerun ? AppConstants.HomeRunStart : AppConstants.HomeRunEnd, 
                                    trunk.EndpointData.Circuit,
                                    trunk.EndpointData.StringHandle, 
                                    inverterHandle,
                                    trunk.EndpointData.CircuitTextHandle
                                );
                                // The polyline length, divided by
                                // UtilityPreviewMergeEndpointToleranceDu, is the value used both
                                // to pick the gauge and to be stored with the sizing.
                                double pathLen = pl.Length / UtilityPreviewMergeEndpointToleranceDu;
                                if (!CableSizingRefused()) {
                                    xData.SetSizing(SelectDcWireGauge(pathLen), pathLen);
                                }
                                // XData is attached only when CableXData reports itself valid. An
                                // invalid record leaves the polyline drawn but untagged, so
                                // EraseExistingHomeruns cannot match it to an inverter later.
                                if (xData.mValid) {
                                    pl.XData = xData.BuildResultBuffer();
                                }

                            }
                        }

                        // Draw debug labels if in Debug mode
                        if (mRouter.DebugMode && mRouter.DebugLabels != null) {
                            ObjectId debugLayId = GetLayer(mDb, "HOMERUN-DEBUG", 1); // Red debug layer
                            // Each debug label is a point and text pair, drawn as text centred on
                            // that point. Centred alignment places the text at AlignmentPoint
                            // rather than Position, which is why both are set.
                            foreach (var label in mRouter.DebugLabels) {
                                Point2d pt = label.Item1;
                                string text = label.Item2;
                                DBText dbText = new DBText();
                                dbText.SetDatabaseDefaults();
                                dbText.LayerId = debugLayId;
                                dbText.Position = new Point3d(pt.X, pt.Y, 0);
                                dbText.Height = VisualSize(ModuleVisualElement.StringTagText);
                                dbText.TextString = text;
                                dbText.HorizontalMode = TextHorizontalMode.TextCenter;
                                dbText.VerticalMode = TextVerticalMode.TextVerticalMid;
                                dbText.AlignmentPoint = new Point3d(pt.X, pt.Y, 0);
                                mModelSpace.AppendEntity(dbText);
                                tr.AddNewlyCreatedDBObject(dbText, true);
                            }
                        }

                        // If any step above throws, this commit is skipped. The transaction is
                        // then disposed uncommitted, and none of this transaction's polylines or
                        // labels are kept.
                        tr.Commit();
                    } catch (Exception ex) {
                        mDoc.Editor.WriteMessage("\nError drawing solution: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Erases prior homerun polylines on every known homerun layer, together with all debug
        /// text. In single-inverter mode, only polylines whose LEAF XData points to that inverter
        /// are erased.
        /// </summary>
        private void EraseExistingHomeruns() {
            using (mDoc.LockDocument()) {
                using (Transaction tr = mDb.TransactionManager.StartTransaction()) {
                    try {
                        LayerTable lt = tr.GetObject(mDb.LayerTableId, OpenMode.ForRead) as LayerTable;
                        BlockTable bt = tr.GetObject(mDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                        BlockTableRecord ms = tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;
                        
                        // Get inverter handle for filtering
                        string targetHandle = null;
                        // targetHandle stays null unless a single inverter number is set and
                        // resolves to at least one inverter. A null handle means erase everything
                        // on the collected layers.
                        if (mSingleInverterNumber.HasValue && mInverterDictionary.ContainsKey(mSingleInverterNumber.Value)) {
                            List<Inverter> inverters = mInverterDictionary[mSingleInverterNumber.Value];
                            if (inverters != null && inverters.Count > 0) {
                                targetHandle = inverters[0].mHandle;
                            }
                        }
                        
                        // Collect layer IDs to check
                        List<ObjectId> layerIds = new List<ObjectId>();
                        
                        if (lt.Has(mTrunkLayerName)) layerIds.Add(lt[mTrunkLayerName]);
                        if (lt.Has(mBranchLayerName)) layerIds.Add(lt[mBranchLayerName]);
                        
                        string configuredHomeRunLayer = mDrawingProperties.Default.HomeRunLayer;
                        // The configured layer is skipped when it is layer "0", so ordinary
                        // polylines on the default layer are never swept up. The Contains checks
                        // below keep an id from being listed twice.
                        if (!string.IsNullOrEmpty(configuredHomeRunLayer) && lt.Has(configuredHomeRunLayer) &&
                            !configuredHomeRunLayer.Equals("0", StringComparison.OrdinalIgnoreCase)) {
                            layerIds.Add(lt[configuredHomeRunLayer]);
                        }
                        
                        // Also check HOMERUN specifically if it exists
                        if (lt.Has("HOMERUN") && !layerIds.Contains(lt["HOMERUN"])) layerIds.Add(lt["HOMERUN"]);
                        // Also check HomeRun layer if it exists
                        if (lt.Has("HomeRun") && !layerIds.Contains(lt["HomeRun"])) layerIds.Add(lt["HomeRun"]);
                        // Also delete HOMERUN-DEBUG
                        if (lt.Has("HOMERUN-DEBUG")) layerIds.Add(lt["HOMERUN-DEBUG"]);
                        if (lt.Has(UtilityHomerunPreviewLayer) && !layerIds.Contains(lt[UtilityHomerunPreviewLayer])) layerIds.Add(lt[UtilityHomerunPreviewLayer]);

                        int erased = 0;
                        foreach (ObjectId id in ms) {
                            Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            if (ent == null) continue;
                            
                            // Check if it's a polyline on our layers
                            if (ent is Polyline && layerIds.Contains(ent.LayerId)) {
                                // When drawing a single inverter, only erase entities belonging to that inverter
                                if (targetHandle != null) {
                                    // In single-inverter mode, polylines without LEAF XData, or
                                    // whose record is invalid or points elsewhere, are kept.
                                    ResultBuffer rb = ent.GetXDataForApplication("LEAF");
                                    if (rb != null) {
                                        CableXData xData = new CableXData(rb);
                                        if (xData.mValid && xData.mToHandle != null && 
                                            xData.mToHandle.Equals(targetHandle, StringComparison.OrdinalIgnoreCase)) {
                                            ent.UpgradeOpen();
                                            ent.Erase();
                                            erased++;
                                        }
                                        rb.Dispose();
                                    }
                                } else {
                                    ent.UpgradeOpen();
                                    ent.Erase();
                                    erased++;
                                }
                            } 
                            // Debug text
                            else if (ent is DBText && lt.Has("HOMERUN-DEBUG") && ent.LayerId == lt["HOMERUN-DEBUG"]) {
                                ent.UpgradeOpen();
                                ent.Erase();
                                erased++;
                            }
                        }
                        tr.Commit();
                        if (erased > 0) {
                            Editor ed = mDoc.Editor;
                            ed.WriteMessage($"\nErased {erased} existing homerun entities{(targetHandle != null ? $" for inverter {mSingleInverterNumber}" : "")}.");
                        }

                        // Clear the stored cable routes only when every inverter's
                        // homeruns were erased above.
                        if (targetHandle == null) {
                            // The stored routes are cleared only in all-inverter mode. A partial
                            // redraw keeps the routes of the other inverters.
                            UtilityCableRouteStore.Clear(mDb);
                        }
                    } catch (Exception ex) {
                        // On failure the transaction is not committed, so none of the erases in
                        // this pass take effect.
                        mDoc.Editor.WriteMessage("\nWarning: Could not erase existing homeruns: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Appends a polyline to mModelSpace, which DrawSolution must already have opened for write
        /// in the same transaction. Every vertex has zero bulge and width, and ConstantWidth then
        /// sets one width for the whole cable. A col of 256 makes the colour follow the layer.
        /// </summary>
        private Polyline AddPolyline(Transaction tr, List<Point2d> pts, ObjectId layId, int col, bool closed) {
            Polyline pl = new Polyline();
            pl.SetDatabaseDefaults();
            pl.ColorIndex = col;
            pl.LayerId = layId;
            for (int i = 0; i < pts.Count; i++) {
                pl.AddVertexAt(i, pts[i], 0, 0, 0);
            }
            pl.Closed = closed;
            pl.ConstantWidth = VisualSize(ModuleVisualElement.HomerunCableWidth);
            mModelSpace.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
            return pl;
        }

        private string DcGaugeForLength(double length) {
            return SelectDcWireGauge(length);
        }
    }
}
