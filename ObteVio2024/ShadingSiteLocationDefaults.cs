/*
 * Finds a latitude and longitude for shading by trying three sources in a fixed order and keeping
 * the first pair that passes IsUsableLatLon. The sources are the site location read by
 * TerrainCommand, the first two values of the "grid" Xrecord in the LEAFTOPO named dictionary, and
 * the project setup in DrawingProperties. TryResolveInOrder takes the sources as delegates and
 * invokes each one only when every earlier one has failed. Resolve wraps TryResolve and, when
 * nothing usable is found, returns fixed placeholder coordinates with a flag so callers can tell.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace ObteVio
{
    internal static class ShadingSiteLocationDefaults
    {
        /// <summary>
        /// Used only by Resolve after every source fails, and they are not passed through
        /// IsUsableLatLon.
        /// </summary>
        internal const double PlaceholderLat = 40.0;
        internal const double PlaceholderLon = -105.0;

        /// <summary>
        /// All outputs are always assigned; usingPlaceholder is true exactly when source is
        /// "placeholder".
        /// </summary>
        internal static void Resolve(Database db, out double lat, out double lon, out bool usingPlaceholder, out string source)
        {
            if (TryResolve(db, out lat, out lon, out source))
            {
                usingPlaceholder = false;
                return;
            }

            lat = PlaceholderLat;
            lon = PlaceholderLon;
            source = "placeholder";
            usingPlaceholder = true;
        }

        internal static bool TryResolve(Database db, out double lat, out double lon, out string source)
        {
            return TryResolveInOrder(
                () =>
                {
                    // A null database skips the first two sources, while project setup is still
                    // tried because it does not use db.
                    if (db == null) return null;
                    var s = TerrainCommand.TryReadSiteLocation(db);
                    return s.HasValue ? (s.Value.Item1, s.Value.Item2) : null;
                },
                () =>
                {
                    if (db == null) return null;
                    return TryReadEmbeddedLeafTopoCenter(db, out double l, out double n) ? (l, n) : null;
                },
                () =>
                {
                    try
                    {
                        DrawingProperties dp = new DrawingProperties();
                        // Any exception becomes null; a setup left at 0,0 is then rejected by
                        // IsUsableLatLon.
                        return (dp.Default.ProjectLatitude, dp.Default.ProjectLongitude);
                    }
                    catch
                    {
                        return null;
                    }
                },
                out lat, out lon, out source);
        }

        internal static bool TryResolveInOrder(
            Func<(double, double)?> siteLocation,
            Func<(double, double)?> leafTopo,
            Func<(double, double)?> projectSetup,
            out double lat,
            out double lon,
            out string source)
        {
            // Set before any delegate runs, so a false return always leaves zeros and a null
            // source.
            lat = 0;
            lon = 0;
            source = null;
            (double, double)? p1 = siteLocation?.Invoke();
            // A null delegate gives a null result through ?. and is simply passed over.
            if (p1.HasValue && IsUsableLatLon(p1.Value.Item1, p1.Value.Item2))
            {
                lat = p1.Value.Item1;
                lon = p1.Value.Item2;
                source = "LEAFSITELOC";
                return true;
            }

            (double, double)? p2 = leafTopo?.Invoke();
            if (p2.HasValue && IsUsableLatLon(p2.Value.Item1, p2.Value.Item2))
            {
                lat = p2.Value.Item1;
                lon = p2.Value.Item2;
                source = "LEAFTOPO";
                return true;
            }

            (double, double)? p3 = projectSetup?.Invoke();
            if (p3.HasValue && IsUsableLatLon(p3.Value.Item1, p3.Value.Item2))
            {
                lat = p3.Value.Item1;
                lon = p3.Value.Item2;
                source = "Project setup";
                return true;
            }

            // Reached when every delegate is null, returns null, or gives an unusable pair.
            return false;
        }

        private static bool TryReadEmbeddedLeafTopoCenter(Database db, out double lat, out double lon)
        {
            lat = 0;
            lon = 0;
            // Any exception, such as a Convert failure on a non-numeric value, returns false with
            // lat and lon left at zero.
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                    if (nod == null || !nod.Contains("LEAFTOPO"))
                    {
                        // Each early exit still commits the read-only transaction before
                        // returning.
                        tr.Commit();
                        return false;
                    }

                    DBDictionary leafTopo = tr.GetObject(nod.GetAt("LEAFTOPO"), OpenMode.ForRead) as DBDictionary;
                    if (leafTopo == null || !leafTopo.Contains("grid"))
                    {
                        tr.Commit();
                        return false;
                    }

                    Xrecord grid = tr.GetObject(leafTopo.GetAt("grid"), OpenMode.ForRead) as Xrecord;
                    TypedValue[] vals = grid?.Data?.AsArray();
                    if (vals == null || vals.Length < 2)
                    {
                        tr.Commit();
                        return false;
                    }

                    // The first value is taken as latitude and the second as longitude.
                    double la = Convert.ToDouble(vals[0].Value);
                    double lo = Convert.ToDouble(vals[1].Value);
                    // Checked here as well so that lat and lon stay at zero unless the stored pair
                    // is usable.
                    if (!IsUsableLatLon(la, lo))
                    {
                        tr.Commit();
                        return false;
                    }

                    lat = la;
                    lon = lo;
                    tr.Commit();
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        internal static bool IsUsableLatLon(double lat, double lon)
        {
            // An exact 0,0 is treated as unset: (0, 0) fails, (0, 10) passes, and (95, 0) fails
            // the range check. NaN fails every comparison, so it is rejected too.
            if (lat == 0 && lon == 0)
                return false;
            return lat >= -90 && lat <= 90 && lon >= -180 && lon <= 180;
        }
    }
}
