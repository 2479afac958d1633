using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// A single horizon profile sample at a given azimuth.
    /// </summary>
    public struct HorizonSample
    {
        /// <summary>Azimuth in decimal degrees from North = 0, clockwise.</summary>
        public double AzimuthDeg { get; set; }
    
        /// <summary>Maximum elevation angle above horizontal in decimal degrees.</summary>
        public double ElevationDeg { get; set; }
    }

    /// <summary>
    /// Computes the horizon profile for a given site from a TerrainGridInterpolator.
    ///
    /// For each ray through the site centre at az degrees from north, the horizon
    /// elevation at that azimuth is the maximum elevation angle of any terrain point
    /// along the ray, measured from the observer eye position (ground + observerHeight).
    /// Horizon elevation at azimuth θ = max over all samples along the ray of
    /// arctan(Δz / Δr), never below 0.
    /// </summary>
    public static class HorizonProfileCalculator
    {
        /// <summary>
        /// These are pi/180 and 180/pi.
        /// </summary>
        private const double DegToRad = 0.017453292519943295;
        private const double RadToDeg = 57.29577951308232;
    
        /// <summary>
        /// Generate a horizon profile around the site centre, sampling at every
        /// azimuthStepDeg from 0 to 360.
        /// </summary>
        /// <param name="terrain">
        /// TerrainGridInterpolator built from the terrain data.
        /// </param>
        /// <param name="siteX">Site centre X in drawing units.</param>
        /// <param name="siteY">Site centre Y in drawing units.</param>
        /// <param name="observerHeightM">Height of observer above ground at site centre (default 1.5).</param>
        /// <param name="azimuthStepDeg">Azimuth step in degrees (default 1 deg).</param>
        /// <param name="rayStepDu">
        /// Increment in drawing units along each ray when walking outward from site
        /// centre (default 1 unit). Finer values give more accurate results at the cost
        /// of more interpolation calls per ray.
        /// </param>
        /// <param name="maxRayDu">
        /// Maximum ray length to test in drawing units. If NaN, the
        /// terrain bounding box diagonal is used.
        /// </param>
        /// <returns>
        /// List of HorizonSample structs, one per azimuth step from 0 to 360 (non-inclusive
        /// of 360 which wraps back to 0). Azimuth is in degrees from North = 0 = +Y axis
        /// CW to NE, E, SE, etc. Elevation is in degrees above horizontal.
        /// </returns>
        public static List<HorizonSample> Generate(
            TerrainGridInterpolator terrain,
            double siteX,
            double siteY,
            double observerHeightM = 1.5,
            double azimuthStepDeg = 1.0,
            double rayStepDu = 1.0,
            double maxRayDu = double.NaN)
        {
            if (terrain == null) throw new ArgumentNullException("terrain");
            if (azimuthStepDeg <= 0.0) throw new ArgumentException("azimuthStepDeg must be > 0.", "azimuthStepDeg");
            if (rayStepDu <= 0.0) throw new ArgumentException("rayStepDu must be > 0.", "rayStepDu");

            // Evaluate Z at site centre
            double? siteZ0nullable = terrain.InterpolateZ(siteX, siteY);
            if (siteZ0nullable == null)
            {
                throw new InvalidOperationException(
                    string.Format("Site centre ({0}, {1}) lies outside terrain grid.", siteX, siteY));
            }
            double siteZ0 = siteZ0nullable.Value;

            // observerHeightM is added straight to a Z read in drawing units, so it is in metres
            // only when the Z values are.
            double observerZ = siteZ0 + observerHeightM;

            // Default max ray: terrain grid diagonal
            if (double.IsNaN(maxRayDu))
            {
                double dx = terrain.DrawingXMax - terrain.DrawingXMin;
                double dy = terrain.DrawingYMax - terrain.DrawingYMin;
                // With a 40 x 40 grid, the diagonal is about 56.6 units, long enough for a ray
                // from any interior point to cross the grid.
                maxRayDu = Math.Sqrt(dx * dx + dy * dy);
            }

            double metersPerUnit = terrain.MetersPerUnit;

            // The count is rounded, so a step that doesn't divide 360 evenly leaves a gap or an
            // overlap near 360. For example, a step of 7 gives 51 samples, ending at 350.
            int numAzimuths = (int)Math.Round(360.0 / azimuthStepDeg);
            var profile = new List<HorizonSample>(numAzimuths);

            for (int azIdx = 0; azIdx < numAzimuths; azIdx++)
            {
                double azimuthDeg = azIdx * azimuthStepDeg;
                double azRad = azimuthDeg * DegToRad;

                // Step along the ray outward from site centre
                double sinAz = Math.Sin(azRad);
                double cosAz = Math.Cos(azRad);

                double maxElevationDeg = 0.0;

                // A ray starts one step out, not at r = 0; sampling the site itself would give a
                // zero distance.
                for (double r = rayStepDu; r <= maxRayDu; r += rayStepDu)
                {
                    double sampleX = siteX + sinAz * r;
                    // Sin drives X and cos drives Y, so azimuth 0 points along +Y (north) and 90
                    // along +X (east), turning clockwise.
                    double sampleY = siteY + cosAz * r;

                    // Ray exits the grid = terminate
                    double? sampleZnullable = terrain.InterpolateZ(sampleX, sampleY);
                    // The walk stops at the first sample off the grid, so terrain beyond a gap in
                    // coverage along that ray is never seen.
                    if (sampleZnullable == null) break; // Z == null: ray outside grid

                    double sampleZ = sampleZnullable.Value;

                    // Elevation angle from observer eye to this terrain point
                    double dz = sampleZ - observerZ;
                    // Only the horizontal distance is scaled by MetersPerUnit; dz is used
                    // unscaled, so the angle is right only when Z is already in metres.
                    double distanceM = r * metersPerUnit;

                    // This only matters when MetersPerUnit is zero or negative, since r is always
                    // positive here.
                    if (distanceM <= 0.0) continue;

                    double elevationRad = Math.Atan2(dz, distanceM);
                    double elevationDeg = elevationRad * RadToDeg;

                    if (elevationDeg > maxElevationDeg)
                    {
                        maxElevationDeg = elevationDeg;
                    }
                }

                profile.Add(new HorizonSample
                {
                    AzimuthDeg = azimuthDeg,
                    ElevationDeg = maxElevationDeg,
                });
            }

            return profile;
        }

        /// <summary>
        /// Returns true if the sun position is below the horizon profile for the
        /// given azimuth. Linearly interpolates between the two nearest profile
        /// azimuth samples.
        ///
        /// sunElevationDeg comparison: sun is "below horizon" when
        /// sunElevationDeg &lt; interpolatedHorizonElevation.
        /// </summary>
        /// <param name="profile">Profile from Generate() (sorted by azimuth).</param>
        /// <param name="sunAzimuthDeg">Sun azimuth.</param>
        /// <param name="sunElevationDeg">Sun elevation.</param>
        /// <returns>True if sun is below the horizon terrain at its azimuth.</returns>
        public static bool IsSunBelowHorizon(
            IReadOnlyList<HorizonSample> profile,
            double sunAzimuthDeg,
            double sunElevationDeg)
        {
            // A null or empty profile is read as "no obstruction", so the sun counts as visible.
            if (profile == null || profile.Count == 0) return false;

            // Normalise azimuth to [0, 360)
            double az = ((sunAzimuthDeg % 360.0) + 360.0) % 360.0;

            // Find the two profile samples bracketing az. Profile is assumed sorted by az.
            int n = profile.Count;
            // The spacing comes from the sample count alone, so the profile must cover the full
            // circle at equal steps starting at 0. A profile such as the 51-sample, step-7 case
            // would be misread.
            double stepDeg = 360.0 / n;

            // Linear interpolation between the two nearest azimuth samples
            double position = az / stepDeg;
            // The modulo keeps index0 in range when rounding error pushes position to n; index1
            // wraps from the last sample back to sample 0 across north.
            int index0 = (int)Math.Floor(position) % n;
            int index1 = (index0 + 1) % n;
            double fraction = position - Math.Floor(position);

            double horizonElevation = (1.0 - fraction) * profile[index0].ElevationDeg
                                    + fraction * profile[index1].ElevationDeg;

            // The comparison is strict: a sun exactly on the horizon line counts as visible.
            return sunElevationDeg < horizonElevation;
        }
    }
}
