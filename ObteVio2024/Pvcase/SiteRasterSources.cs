using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ObteVio.Pvcase
{
    /// <summary>
    /// Site imagery in the drawing: LEAFSITEUNDERLAY's raster objects on LEAF-SITE-RASTER and
    /// AutoCAD geographic map objects (AcDbGeoMap). Counted in model space, blocks included.
    /// (Written for the build: LEAFTERRAINDIAG and the PVcase palette steps use it and no file
    /// defines it.)
    /// </summary>
    public static class SiteRasterSources
    {
        public const string SiteRasterLayer = "LEAF-SITE-RASTER";
        public const string GeoMapClassName = "AcDbGeoMap";
        public const string GeoMapDxfName = "GEOMAPIMAGE";

        public readonly struct SiteRasterCounts
        {
            public SiteRasterCounts(int leafSiteRaster, int geoMap)
            {
                LeafSiteRaster = leafSiteRaster;
                GeoMap = geoMap;
            }

            public int LeafSiteRaster { get; }
            public int GeoMap { get; }
            public int Total => LeafSiteRaster + GeoMap;
        }

        public static SiteRasterCounts CountSiteRasterSources(Transaction tr, Database db)
        {
            int raster = 0, geoMap = 0;
            CivilDrawingTraversal.ForEachModelSpaceEntity(tr, db, (ent, _) =>
            {
                if (IsGeoMap(ent)) geoMap++;
                else if (IsSiteRaster(ent)) raster++;
            });
            return new SiteRasterCounts(raster, geoMap);
        }

        /// <summary>Entities whose class name or DXF name is the one given (either may be blank).</summary>
        public static int CountObjectsOfType(Transaction tr, Database db, string rxClassName, string dxfName)
        {
            int count = 0;
            CivilDrawingTraversal.ForEachModelSpaceEntity(tr, db, (ent, _) =>
            {
                if (IsOfType(ent, rxClassName, dxfName)) count++;
            });
            return count;
        }

        /// <summary>Plan extents of all site imagery; false when there is none with extents.</summary>
        public static bool TryGetSiteRasterBounds(Transaction tr, Database db, out Extents3d bounds)
        {
            Extents3d found = default;
            bool any = false;
            CivilDrawingTraversal.ForEachModelSpaceEntity(tr, db, (ent, transform) =>
            {
                if (!IsGeoMap(ent) && !IsSiteRaster(ent)) return;
                Extents3d x;
                try { x = ent.GeometricExtents; } catch { return; }
                x.TransformBy(transform);
                if (!any) { found = x; any = true; } else found.AddExtents(x);
            });
            bounds = found;
            return any;
        }

        private static bool IsSiteRaster(Entity ent) =>
            ent != null && !(ent is BlockReference) && CivilLayers.MatchesAny(ent.Layer, new[] { SiteRasterLayer });

        private static bool IsGeoMap(Entity ent) => IsOfType(ent, GeoMapClassName, GeoMapDxfName);

        private static bool IsOfType(Entity ent, string rxClassName, string dxfName)
        {
            if (ent == null) return false;
            try
            {
                var cls = ent.GetRXClass();
                return (!string.IsNullOrWhiteSpace(rxClassName) && string.Equals(cls?.Name, rxClassName, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrWhiteSpace(dxfName) && string.Equals(cls?.DxfName, dxfName, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false;
            }
        }
    }
}
