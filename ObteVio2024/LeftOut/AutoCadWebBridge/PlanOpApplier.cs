/*
 * Turns one web plan operation into a change to model-space geometry, inside a transaction the
 * caller already holds. TryApply dispatches on the operation kind. Circle and arc additions build
 * a new entity on an ensured layer and report its handle. Layer moves and polyline, circle or arc
 * updates look up an existing entity by its hex handle through Resolve, open it for write and
 * overwrite its properties. Angles arrive in degrees and points as three-element arrays, and
 * incompatible targets raise InvalidOperationException.
 */
using System;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ObteVio.AutoCadWebBridge
{
    /// <summary>Applies plan operations inside the host transaction.</summary>
    public static class PlanOpApplier
    {
        /// <summary>
        /// Returns true when the kind is handled and false for any other kind. createdHandle is set
        /// only by the two add-entity kinds, so callers of the other kinds get null.
        /// </summary>
        public static bool TryApply(WebBridge.LeafPlanOp op, Database database, Transaction transaction,
            BlockTableRecord model, out string? createdHandle)
        {
            createdHandle = null;
            switch (op.Kind)
            {
                case WebBridge.LeafPlanOpKind.AddCircle:
                case WebBridge.LeafPlanOpKind.AddArc:
                    // The layer is ensured before the entity is built, so the new circle or arc
                    // can be assigned to it directly.
                    var layerId = AutoCadHostCommandTarget.EnsureLayer(database, transaction, op.Layer);
                    using (Entity entity = op.Kind == WebBridge.LeafPlanOpKind.AddCircle
                        ? new Circle(Point(op.Center), Vector3d.ZAxis, op.Radius)
                        : new Arc(Point(op.Center), Vector3d.ZAxis, op.Radius, Radians(op.StartAngle), Radians(op.EndAngle)))
                    {
                        entity.LayerId = layerId;
                        model.AppendEntity(entity);
                        transaction.AddNewlyCreatedDBObject(entity, true);
                        // The handle is read after the entity has been appended and registered
                        // with the transaction, and it is reported as upper-case hex.
                        createdHandle = entity.Handle.ToString().ToUpperInvariant();
                    }
                    return true;
                case WebBridge.LeafPlanOpKind.MoveLayer:
                case WebBridge.LeafPlanOpKind.AddPolyline:
                case WebBridge.LeafPlanOpKind.UpdatePolyline:
                case WebBridge.LeafPlanOpKind.UpdateCircle:
                case WebBridge.LeafPlanOpKind.UpdateArc:
                    // Every kind in this group, AddPolyline included, edits an existing
                    // model-space entity named by op.Handle. Resolve throws rather than returning
                    // null, so entity2 is never null below.
                    var entity2 = Resolve(op, database, transaction, model);
                    if (op.Kind == WebBridge.LeafPlanOpKind.MoveLayer)
                    {
                        var targetLayerId = AutoCadHostCommandTarget.EnsureLayer(database, transaction, op.Layer);
                        // Resolve opened the entity for read, so it is upgraded before the layer
                        // is changed.
                        entity2.UpgradeOpen();
                        entity2.LayerId = targetLayerId;
                    }
                    else if (op.Kind == WebBridge.LeafPlanOpKind.UpdatePolyline || op.Kind == WebBridge.LeafPlanOpKind.AddPolyline)
                    {
                        if (!(entity2 is Polyline polyline)) throw InvalidTarget();
                        polyline.UpgradeOpen();
                        var points = op.Points;
                        // Surplus vertices are removed from the end first. A 5-vertex polyline
                        // given 3 points loses vertices 4 and 3, then vertices 0 to 2 are
                        // overwritten.
                        while (polyline.NumberOfVertices > points.Count)
                            polyline.RemoveVertexAt(polyline.NumberOfVertices - 1);
                        var n = op.Normal;
                        // The normal is normalized, so (0, 0, 2) becomes (0, 0, 1).
                        polyline.Normal = new Vector3d(n[0], n[1], n[2]).GetNormal();
                        polyline.Elevation = op.Elevation;
                        for (int i = 0; i < points.Count; i++)
                        {
                            var p = new Point2d(points[i][0], points[i][1]);
                            // Existing vertices are rewritten with zero bulge and widths, which
                            // makes every segment straight. Indexes past the current count are
                            // appended, so 2 vertices and 4 points add vertices 2 and 3.
                            if (i >= polyline.NumberOfVertices) polyline.AddVertexAt(i, p, 0.0, 0.0, 0.0);
                            else { polyline.SetPointAt(i, p); polyline.SetBulgeAt(i, 0.0); polyline.SetStartWidthAt(i, 0.0); polyline.SetEndWidthAt(i, 0.0); }
                        }
                        // AddPolyline always closes the shape, while UpdatePolyline follows
                        // op.Closed.
                        polyline.Closed = op.Kind == WebBridge.LeafPlanOpKind.AddPolyline || op.Closed;
                    }
                    else if (op.Kind == WebBridge.LeafPlanOpKind.UpdateCircle)
                    {
                        if (!(entity2 is Circle circle)) throw InvalidTarget();
                        circle.UpgradeOpen();
                        // The normal is reset to world Z, matching how the add path creates
                        // circles and arcs.
                        circle.Normal = Vector3d.ZAxis;
                        circle.Center = Point(op.Center);
                        circle.Radius = op.Radius;
                    }
                    else
                    {
                        if (!(entity2 is Arc arc)) throw InvalidTarget();
                        arc.UpgradeOpen();
                        arc.Normal = Vector3d.ZAxis;
                        arc.Center = Point(op.Center);
                        arc.Radius = op.Radius;
                        arc.StartAngle = Radians(op.StartAngle);
                        arc.EndAngle = Radians(op.EndAngle);
                    }
                    return true;
                default: return false;
            }
        }

        private static Entity Resolve(WebBridge.LeafPlanOp op, Database database, Transaction transaction, BlockTableRecord model)
        {
            // The handle is hex text, so 1A3 parses to 419. Non-hex text makes long.Parse throw a
            // FormatException before any lookup.
            long value = long.Parse(op.Handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            var id = database.GetObjectId(false, new Handle(value), 0);
            if (id.IsNull || id.IsErased) throw InvalidTarget();
            var entity = transaction.GetObject(id, OpenMode.ForRead, false) as Entity;
            // The exact GetType comparisons accept only these four classes and no subclasses. The
            // owner check limits targets to model space.
            if (entity == null || entity.OwnerId != model.ObjectId || entity.GetType() != typeof(Polyline) &&
                entity.GetType() != typeof(Line) && entity.GetType() != typeof(Circle) && entity.GetType() != typeof(Arc))
                throw InvalidTarget();
            return entity;
        }

        private static InvalidOperationException InvalidTarget() => new InvalidOperationException("plan geometry target is unavailable or incompatible");

        private static Point3d Point(double[] p) => new Point3d(p[0], p[1], p[2]);
        /// <summary>
        /// 90 degrees gives π/2, about 1.5708.
        /// </summary>
        private static double Radians(double degrees) => degrees * Math.PI / 180.0;
    }
}
