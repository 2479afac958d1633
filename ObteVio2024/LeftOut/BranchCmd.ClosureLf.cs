/*
 * Turns a selected drawing object into a panel definition, and tests a selected item's layer
 * against a pattern. dvl reads dvk and dvm reads layerpattern, so each field must be set before
 * its method is called. dvl converts 3D polylines to 2D first. It sends non-polylines and
 * rectangular polylines to ChoosePanelDefinition. Other polylines are squared off into a rectangle
 * before the definition is built.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Leaf.Branch.Utilities;
using Newtonsoft.Json;
using Windows = System.Windows;

namespace ObteVio
{
    using Test1.Telemetry;

    public partial class BranchCmd
    {
        private sealed class lf
        {
            public BranchCmd dvk;

            public string layerpattern;

            internal PanelDef dvl(Transaction transaction, ObjectId id)
            {
                var entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;

                if (entity is Polyline3d pl3)
                {
                    var converted = AcadCommandBaseCore.ConvertPolyline3dTo2d(transaction, pl3);

                    try
                    {
                        return AcadCommandBaseCore.PanelPolylineDefinition(transaction, converted, dvk.mInstallationDesign);
                    }
                    finally
                    {
                        // The converted polyline is disposed only if it was never added to a
                        // database, and this finally block runs even when PanelPolylineDefinition
                        // throws.
                        if (converted != null && converted.Database == null)
                        {
                            converted.Dispose();
                        }
                    }
                }

                var poly = entity as Polyline;

                // A null poly means the object is not a Polyline; that case and an already
                // rectangular polyline both go to ChoosePanelDefinition.
                if (poly == null || poly.IsRectangular())
                {
                    return dvk.ChoosePanelDefinition(transaction, id, dvk.mInstallationDesign);
                }

                // A non-rectangular polyline is replaced by a Rectangle built from it and keyed by
                // its handle string; if that fails, no definition is made and the method returns
                // null.
                var rect = Rectangle.TryCreateFromPolyline(poly, poly.Handle.ToString());

                if (rect == null)
                {
                    return null;
                }

                // The temporary polyline is disposed when the method returns, and it takes the
                // source polyline's layer before the definition is built from it.
                using var rectPoly = rect.AsPolyline();
                rectPoly.LayerId = poly.LayerId;
                return AcadCommandBaseCore.PanelPolylineDefinition(transaction, rectPoly, dvk.mInstallationDesign);
            }

            /// <summary>
            /// Predicate over a selection item: true when its Layer matches layerpattern.
            /// </summary>
            internal bool dvm(aa<ObjectId, string> selected)
            {
                return PanelLayerFilter.LayerMatches(selected.Layer, layerpattern);
            }
        }
    }
}
