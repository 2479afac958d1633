/*
 * Carries out a single web bridge plan operation against the model space of an AutoCAD database,
 * inside a transaction the caller supplies. Add operations create a circle or arc on a layer
 * ensured through AutoCadHostCommandTarget and report the new entity's handle. Edit operations
 * first resolve an existing entity by hex handle, then either relayer it or rewrite its geometry
 * in place. A failed lookup or a wrong entity type throws InvalidOperationException, while
 * unhandled kinds return false so the caller can decide what to do.
 */
using System;
using System.Globalization;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using ObteVio.WebBridge;

namespace ObteVio.AutoCadWebBridge
{
    /// <summary>Applies one validated web plan operation inside a transaction.</summary>
    public static class PlanOpApplier
    {
        public static bool TryApply(
            LeafPlanOp op,
            Database database,
            Transaction transaction,
            BlockTableRecord model,
            out string createdHandle)
        {
            // Stays null for edit operations; only add operations report a handle.
            createdHandle = null;
            switch (op.Kind)
            {
                case LeafPlanOpKind.AddCircle:
                case LeafPlanOpKind.AddArc:
                    // The layer is ensured before the entity exists so the new entity can be
                    // assigned to it right away.
                    var layerId = AutoCadHostCommandTarget.EnsureLayer(database, transaction, op.Layer);
                    // Angles arrive in degrees and are converted; both shapes lie in the XY plane
                    // with a Z-axis normal.
                    Entity entity = op.Kind == LeafPlanOpKind.AddCircle
                        ? new Circle(Point(op.Center), Vector3d.ZAxis, op.Radius)
                        : new Arc(Point(op.Center), Vector3d.ZAxis, op.Radius, Radians(op.StartAngle), Radians(op.EndAngle));
                    using (entity)
                    {
                        entity.LayerId = layerId;
                        model.AppendEntity(entity);
                        transaction.AddNewlyCreatedDBObject(entity, true);
                        // The handle is returned as uppercase hex text, the same form Resolve
                        // parses for later edits.
                        createdHandle = entity.Handle.ToString().ToUpperInvariant();
                    }
                    return true;
                case LeafPlanOpKind.SetPoints:
                case LeafPlanOpKind.Transform:
                case LeafPlanOpKind.Relayer:
                case LeafPlanOpKind.SetCircle:
                case LeafPlanOpKind.SetArc:
                    // Resolve throws rather than returning null, so target is a model-space
                    // polyline, line, circle or arc from here on.
                    var target = Resolve(op, database, transaction, model);
                        if (op.Kind == LeafPlanOpKind.Relayer)
                        {
                            // Relayer is the only operation here that accepts a line; each
                            // geometry branch below requires its own entity type.
                            var layer = AutoCadHostCommandTarget.EnsureLayer(database, transaction, op.Layer);
                            // Resolve opens the entity for read, so every branch upgrades it to
                            // write before changing properties.
                            target.UpgradeOpen();
                            target.LayerId = layer;
                    }
                    else if (op.Kind == LeafPlanOpKind.SetPoints || op.Kind == LeafPlanOpKind.Transform)
                    {
                        var polyline = target as Polyline;
                        if (polyline == null) throw InvalidTarget();
                        polyline.UpgradeOpen();
                        var points = op.Points;
                        // Extra vertices are removed from the end first. With 5 vertices and 3
                        // points, vertices 4 and 3 are removed and 0 to 2 are overwritten. With 2
                        // vertices and 4 points, 0 and 1 are overwritten and 2 and 3 are appended.
                        while (polyline.NumberOfVertices > points.Count)
                        {
                            polyline.RemoveVertexAt(polyline.NumberOfVertices - 1);
                        }
                        var n = op.Normal;
                        // The vector is normalized, so the operation may supply a normal of any
                        // nonzero length.
                        polyline.Normal = new Vector3d(n[0], n[1], n[2]).GetNormal();
                        polyline.Elevation = op.Elevation;
                        for (var i = 0; i < points.Count; i++)
                        {
                            var point = new Point2d(points[i][0], points[i][1]);
                            if (i >= polyline.NumberOfVertices) polyline.AddVertexAt(i, point, 0, 0, 0);
                            else
                            {
                                // Existing vertices are reset to straight, zero-width segments so
                                // that no bulge or width from the old shape survives.
                                polyline.SetPointAt(i, point);
                                polyline.SetBulgeAt(i, 0.0);
                                polyline.SetStartWidthAt(i, 0.0);
                                polyline.SetEndWidthAt(i, 0.0);
                            }
                        }
                        // Transform always closes the polyline; SetPoints follows the operation's
                        // Closed flag.
                        polyline.Closed = op.Kind == LeafPlanOpKind.Transform || op.Closed;
                    }
                    else if (op.Kind == LeafPlanOpKind.SetCircle)
                    {
                        var circle = target as Circle;
                        if (circle == null) throw InvalidTarget();
                        circle.UpgradeOpen();
                        // The normal is reset to the Z axis, so a circle that lay in another plane
                        // is moved into the XY plane at the given center.
                        circle.Normal = Vector3d.ZAxis;
                        circle.Center = Point(op.Center);
                        circle.Radius = op.Radius;
                    }
                    else if (op.Kind == LeafPlanOpKind.SetArc)
                    {
                        var arc = target as Arc;
                        if (arc == null) throw InvalidTarget();
                        arc.UpgradeOpen();
                        arc.Normal = Vector3d.ZAxis;
                        arc.Center = Point(op.Center);
                        arc.Radius = op.Radius;
                        arc.StartAngle = Radians(op.StartAngle);
                        arc.EndAngle = Radians(op.EndAngle);
                    }
                    return true;
                // Unhandled kinds return false rather than throwing.
                default:
                    return false;
            }
        }

        private static Entity Resolve(LeafPlanOp op, Database database, Transaction transaction, BlockTableRecord model)
        {
            // The handle is parsed as hexadecimal, so empty or non-hex text makes long.Parse throw
            // before any lookup.
            var value = long.Parse(op.Handle, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            var id = database.GetObjectId(false, new Handle(value), 0);
            // Null or erased ids are rejected before the object is opened.
            if (id.IsNull || id.IsErased) throw InvalidTarget();
            var entity = transaction.GetObject(id, OpenMode.ForRead, false) as Entity;
            // The exact type comparison excludes derived entity types, and the owner check limits
            // edits to the model block passed in.
            if (entity == null || entity.OwnerId != model.ObjectId
                || (entity.GetType() != typeof(Polyline)
                    && entity.GetType() != typeof(Line)
                    && entity.GetType() != typeof(Circle)
                    && entity.GetType() != typeof(Arc)))
            {
                throw InvalidTarget();
            }
            return entity;
        }

        private static InvalidOperationException InvalidTarget()
        {
            return new InvalidOperationException("plan geometry target is unavailable or incompatible");
        }

        private static Point3d Point(double[] p) { return new Point3d(p[0], p[1], p[2]); }
        /// <summary>
        /// For example, 90 degrees gives π/2, about 1.5708.
        /// </summary>
        private static double Radians(double degrees) { return degrees * Math.PI / 180.0; }
    }
}
