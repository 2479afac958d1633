/*
 * Applies one plan operation to model space inside a transaction the caller supplies and commits.
 * Circle and arc operations build a new entity on a layer that EnsureLayer provides, then report
 * its handle. The other handled kinds find an existing entity through Resolve and change its layer
 * or its geometry in place. Points are three-element arrays and angles come in degrees. A mismatch
 * between the operation kind and the entity's type throws InvalidOperationException.
 */
using System;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ObteVio.WebBridge;

namespace ObteVio.AutoCadWebBridge
{
    public static class PlanOpApplier
    {
        /// <summary>
        /// Returns true after a handled kind succeeds and false for any other kind; a failure
        /// throws instead. createdHandle is non-null only after an Add operation.
        /// </summary>
        public static bool TryApply(
            LeafPlanOp op,
            Database database,
            Transaction transaction,
            BlockTableRecord model,
            out string createdHandle)
        {
            createdHandle = null;
            switch (op.Kind)
            {
                case LeafPlanOpKind.AddCircle:
                case LeafPlanOpKind.AddArc:
                {
                    ObjectId layerId = AutoCadHostCommandTarget.EnsureLayer(database, transaction, op.Layer);
                    // Both shapes lie in a plane with the world Z axis as normal. Arc takes
                    // radians, so StartAngle 0 and EndAngle 90 become 0 and π/2.
                    Entity created = op.Kind == LeafPlanOpKind.AddCircle
                        ? (Entity)new Circle(Point(op.Center), Vector3d.ZAxis, op.Radius)
                        : new Arc(Point(op.Center), Vector3d.ZAxis, op.Radius, Radians(op.StartAngle),
                            Radians(op.EndAngle));
                    // In AutoCAD's managed API, disposing the wrapper after
                    // AddNewlyCreatedDBObject closes the object and leaves it in the drawing.
                    using (created)
                    {
                        created.LayerId = layerId;
                        // AppendEntity must come before AddNewlyCreatedDBObject, so the entity is
                        // in the database, and has its handle, when the transaction takes it over.
                        model.AppendEntity(created);
                        transaction.AddNewlyCreatedDBObject(created, true);
                        // The hex handle text is upper-cased, so "2a3" becomes "2A3"; Resolve
                        // parses it back with HexNumber, which accepts either case.
                        createdHandle = created.Handle.ToString().ToUpperInvariant();
                    }

                    return true;
                }
                case LeafPlanOpKind.SetLayer:
                case LeafPlanOpKind.RetypePolygon:
                case LeafPlanOpKind.UpdatePolygon:
                case LeafPlanOpKind.UpdateCircle:
                case LeafPlanOpKind.UpdateArc:
                {
                    // Resolve opens the entity ForRead, so each branch below calls UpgradeOpen
                    // before it writes.
                    Entity entity = Resolve(op, database, transaction, model);
                    if (op.Kind == LeafPlanOpKind.SetLayer)
                    {
                        ObjectId layerId = AutoCadHostCommandTarget.EnsureLayer(database, transaction, op.Layer);
                        entity.UpgradeOpen();
                        entity.LayerId = layerId;
                    }
                    else if (op.Kind == LeafPlanOpKind.RetypePolygon || op.Kind == LeafPlanOpKind.UpdatePolygon)
                    {
                        // Both polygon kinds need an existing Polyline. A Line, Circle or Arc that
                        // passed Resolve is rejected here.
                        var line = entity as Polyline;
                        if (line == null) throw InvalidTarget();
                        line.UpgradeOpen();
                        // Trims trailing vertices so the final count equals op.Points.Count. With
                        // 5 vertices and 3 points, indices 4 and 3 are removed and 0–2 are
                        // overwritten.
                        while (line.NumberOfVertices > op.Points.Count)
                            line.RemoveVertexAt(line.NumberOfVertices - 1);

                        var normal = op.Normal;
                        line.Normal = new Vector3d(normal[0], normal[1], normal[2]).GetNormal();
                        line.Elevation = op.Elevation;
                        // Points are 2D in the plane set by Normal and Elevation, and any third
                        // coordinate is ignored. Reused vertices get their bulge and widths reset
                        // to zero, so every segment becomes straight. With 2 vertices and 4
                        // points, indices 0–1 are overwritten and 2–3 are appended.
                        for (int i = 0; i < op.Points.Count; i++)
                        {
                            var point = new Point2d(op.Points[i][0], op.Points[i][1]);
                            if (i >= line.NumberOfVertices)
                                line.AddVertexAt(i, point, 0, 0, 0);
                            else
                            {
                                line.SetPointAt(i, point);
                                line.SetBulgeAt(i, 0);
                                line.SetStartWidthAt(i, 0);
                                line.SetEndWidthAt(i, 0);
                            }
                        }

                        // RetypePolygon always closes the polyline; UpdatePolygon follows
                        // op.Closed.
                        line.Closed = op.Kind == LeafPlanOpKind.RetypePolygon || op.Closed;
                    }
                    else if (op.Kind == LeafPlanOpKind.UpdateCircle)
                    {
                        var circle = entity as Circle;
                        if (circle == null) throw InvalidTarget();
                        circle.UpgradeOpen();
                        // The normal is reset to Z whatever its earlier orientation, which matches
                        // how AddCircle builds circles.
                        circle.Normal = Vector3d.ZAxis;
                        circle.Center = Point(op.Center);
                        circle.Radius = op.Radius;
                    }
                    else
                    {
                        var arc = entity as Arc;
                        if (arc == null) throw InvalidTarget();
                        arc.UpgradeOpen();
                        // As with circles, the normal is forced to Z. The angles are then set in
                        // radians about that axis.
                        arc.Normal = Vector3d.ZAxis;
                        arc.Center = Point(op.Center);
                        arc.Radius = op.Radius;
                        arc.StartAngle = Radians(op.StartAngle);
                        arc.EndAngle = Radians(op.EndAngle);
                    }

                    return true;
                }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Parses the hex handle and looks it up without creating an entry. Text that is not hex
        /// makes long.Parse throw FormatException rather than InvalidOperationException.
        /// </summary>
        private static Entity Resolve(LeafPlanOp op, Database database, Transaction transaction, BlockTableRecord model)
        {
            long raw = long.Parse(op.Handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            ObjectId id = database.GetObjectId(false, new Handle(raw), 0);
            if (id.IsNull || id.IsErased) throw InvalidTarget();
            // The exact GetType comparison rejects subclasses of these four types. The owner check
            // accepts only entities that sit directly in the given model block.
            var entity = transaction.GetObject(id, OpenMode.ForRead, false) as Entity;
            if (entity == null || entity.OwnerId != model.ObjectId || (
                entity.GetType() != typeof(Polyline)
                && entity.GetType() != typeof(Line)
                && entity.GetType() != typeof(Circle)
                && entity.GetType() != typeof(Arc)))
                throw InvalidTarget();
            return entity;
        }

        private static InvalidOperationException InvalidTarget()
        {
            return new InvalidOperationException("plan geometry target is unavailable or incompatible");
        }

        /// <summary>
        /// Needs at least three elements; any after the third are ignored.
        /// </summary>
        private static Point3d Point(double[] p)
        {
            return new Point3d(p[0], p[1], p[2]);
        }

        private static double Radians(double degrees)
        {
            // For example, 180 degrees gives π and 90 gives π/2.
            return degrees * System.Math.PI / 180.0;
        }
    }
}
