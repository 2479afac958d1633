using System;

namespace ObteVio.SiteFromMap {
    /// <summary>
    /// Ground-resolution math for satellite tiles. Tile servers use a power-of-two zoom
    /// (metres per pixel halve per +1 zoom).
    /// </summary>
    public static class MapTileMath {
        /// <summary>Earth equatorial circumference, metres. WGS84.</summary>
        private const double EarthCircumferenceM = 40_075_016.686;

        /// <summary>
        /// Ground metres per pixel for a Mercator tile at a given zoom and latitude.
        /// </summary>
        public static double MetersPerPixel(double latDeg, int zoom) {
            double latRad = latDeg * Math.PI / 180.0;
            // The 2^(zoom+8) term assumes 256-pixel tiles: 2^zoom tiles times 256 pixels span the
            // circumference. At the equator and zoom 0 this gives about 156,543 m per pixel, and
            // each zoom step halves it.
            return EarthCircumferenceM * Math.Cos(latRad) / Math.Pow(2.0, zoom + 8);
        }

        /// <summary>
        /// Highest zoom in <paramref name="minZoom"/>..<paramref name="maxZoom"/> that produces
        /// at least <paramref name="spanMeters"/> ground coverage in <paramref name="imgPx"/> pixels
        /// at scale <paramref name="scale"/>. Falls back to <paramref name="minZoom"/> if no zoom
        /// in range satisfies the request.
        /// </summary>
        public static int ZoomForSpan(double latDeg, double spanMeters, int imgPx, int scale,
                                      int minZoom = 0, int maxZoom = 21) {
            // Effective ground coverage at zoom z = (imgPx * scale) * MPP(lat, z) / scale.
            // Walk down from the highest zoom; first one that covers the span wins.
            double requiredPx = imgPx * scale;
            for (int z = maxZoom; z >= minZoom; z--) {
                // Dividing by scale and multiplying by imgPx*scale cancel out, so coverage equals
                // imgPx * MetersPerPixel and does not depend on scale.
                double mpp = MetersPerPixel(latDeg, z) / scale;   // ground m per OUTPUT pixel
                if (mpp * requiredPx >= spanMeters) return z;
            }
            // This is reached only when even minZoom covers less than the span, or when minZoom >
            // maxZoom.
            return minZoom;
        }

        /// <summary>Local degrees-per-metre at a latitude (small-angle approx).</summary>
        public static (double lat, double lon) DegreesPerMeter(double latDeg) {
            // This uses a spherical model with no flattening: about 111,319.5 m per degree.
            // Longitude degrees shrink with cos(lat) and become unbounded at the poles.
            double metresPerDegLat = EarthCircumferenceM / 360.0;   // spherical, per degree of latitude
            double metersPerDegLon = metresPerDegLat * Math.Cos(latDeg * Math.PI / 180.0);
            return (1.0 / metresPerDegLat, 1.0 / metersPerDegLon);
        }
    }
}
