using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace ObteVio.Shading
{
    /// <summary>
    /// Per-panel, per-sun-angle shading computation.
    ///
    /// Algorithm: ray-march from each panel position toward the sun direction
    /// and sample the surface grid at each step. If the surface rises above the
    /// ray at any step, the panel is shaded for that (altitude, azimuth) bin.
    ///
    /// The ray march runs in metres, and the work is spread over panels in
    /// parallel.
    /// </summary>
    public static class ShadingEngine
    {
        public const string MaxCpuWorkersEnvironmentVariable = "LEAF_SHADESIM_CPU_WORKERS";

        /// <summary>
        /// Builds the sun-angle sweep grid (10° × 10° by default), optionally
        /// adding a band of 1° altitude steps below the minimum altitude.
        /// </summary>
        public static List<SunAngle> MakeSunAngleGrid(
            double azimuthStepDeg = 10.0,
            double altitudeStepDeg = 10.0,
            double minAltitudeDeg = 5.0,
            double maxAltitudeDeg = 85.0,
            bool denseLowAltitude = true)
        {
            var angles = new List<SunAngle>();
            int idx = 0;

            void Emit(double alt)
            {
                // The 1e-9 slack keeps floating accumulation from emitting a duplicate 360°
                // column. With a 10° step this gives 36 columns from 0 to 350.
                for (double az = 0.0; az < 360.0 - 1e-9; az += azimuthStepDeg)
                {
                    // Index follows insertion order, so it matches the list position and the angle
                    // columns of the result arrays.
                    angles.Add(new SunAngle { AzimuthDeg = az, AltitudeDeg = alt, Index = idx++ });
                }
            }

            // Dense low-altitude band: 1°, 2°, ... below minAltitudeDeg (at most 9°)
            if (denseLowAltitude)
            {
                // With minAltitudeDeg 5 this adds altitudes 1 to 4; a minimum of 1 or lower adds
                // none.
                for (double alt = 1.0; alt < minAltitudeDeg && alt <= 9.0; alt += 1.0)
                    Emit(alt);
            }

            // Main grid: minAltitudeDeg to maxAltitudeDeg in altitudeStepDeg steps (5,15,...,85 by default)
            for (double alt = minAltitudeDeg; alt <= maxAltitudeDeg + 1e-9; alt += altitudeStepDeg)
                Emit(alt);

            // The defaults give 4 low rows plus 9 main rows, times 36 azimuths, for 468 angles.
            return angles;
        }

        /// <summary>
        /// Returns true if a ray cast from the panel position toward the given sun
        /// direction passes below the surface at any ray-march step.
        /// </summary>
        public static bool IsBeamBlocked(
            double panelX, double panelY, double panelZ,
            double sunAzDeg, double sunAltDeg,
            ISurfaceGrid surface,
            double stepMeters = 1.0,
            double maxRayMeters = 400.0)
        {
            // With no surface, every beam counts as clear.
            if (surface == null) return false;
            // Returns before the tangent, which would change sign or grow unbounded at and below
            // the horizon.
            if (sunAltDeg <= 0.0) return true; // sun below horizon — always shaded

            double azRad = sunAzDeg * Math.PI / 180.0;
            double altRad = sunAltDeg * Math.PI / 180.0;
            double stepX = Math.Sin(azRad) * stepMeters;
            double stepY = Math.Cos(azRad) * stepMeters;
            // Rise per horizontal step; at 45° it is 1 m per metre, near 90° it grows very large,
            // so the ray leaves the terrain height range within one step.
            double stepZ = Math.Tan(altRad) * stepMeters;

            for (double dist = stepMeters; dist <= maxRayMeters; dist += stepMeters)
            {
                // dist/stepMeters is the step count, so these equal panel + k·step without
                // accumulating error.
                double rx = panelX + (dist / stepMeters) * stepX;
                double ry = panelY + (dist / stepMeters) * stepY;
                double rz = panelZ + (dist / stepMeters) * stepZ;

                double? surfaceZ = surface.InterpolateZ(rx, ry);
                // The first sample off the grid ends the march as clear, even when terrain further
                // along would block.
                if (!surfaceZ.HasValue) return false;       // left the grid; assume clear

                // Only strictly higher ground blocks; ground level with the ray does not.
                if (surfaceZ.Value > rz)
                    return true;                              // hit surface → shaded
            }
            return false;
        }

        /// <summary>
        /// CPU-parallel implementation. Runs the per-(panel, angle) test for the
        /// whole angle set of one panel per iteration, so the loop is parallel
        /// across panels.
        ///
        /// <paramref name="maxDegreeOfParallelism"/> passes through
        /// <see cref="ResolveMaxCpuWorkers"/> to
        /// <see cref="ParallelOptions.MaxDegreeOfParallelism"/>.
        /// </summary>
        public static ShadeResult Run(
            IReadOnlyList<PanelSample> panels,
            IReadOnlyList<SunAngle> sunAngles,
            ISurfaceGrid surface,
            double stepMeters = 1.0,
            double maxRayMeters = 400.0,
            int maxDegreeOfParallelism = 0)
        {
            if (panels == null) throw new ArgumentNullException(nameof(panels));
            if (sunAngles == null) throw new ArgumentNullException(nameof(sunAngles));

            int panelCount = panels.Count;
            int angleCount = sunAngles.Count;

            var shade = new double[panelCount, angleCount];
            var avgByAngle = new double[angleCount];
            var weightedPerPanel = new double[panelCount];

            // Pre-cache angle columns so each panel reuses the same values.
            var azByAngle = new double[angleCount];
            var altByAngle = new double[angleCount];
            var weightByAngle = new double[angleCount];
            double weightSum = 0.0;
            for (int i = 0; i < angleCount; i++)
            {
                double altDeg = sunAngles[i].AltitudeDeg;
                // sin(altitude) approximates beam intensity on a horizontal plane, so low-sun bins
                // count less. Negative altitudes get no weight.
                double w = Math.Sin(altDeg * Math.PI / 180.0);
                if (w < 0.0) w = 0.0;
                altByAngle[i] = altDeg;
                azByAngle[i] = sunAngles[i].AzimuthDeg;
                weightByAngle[i] = w;
                weightSum += w;
            }

            // Per-thread angle sums are merged into avgByAngle under a lock
            // once each thread finishes.
            var avgLock = new object();

            var opts = new ParallelOptions
            {
                // ResolveMaxCpuWorkers supplies a half-core default and an
                // environment-variable override.
                MaxDegreeOfParallelism = ResolveMaxCpuWorkers(maxDegreeOfParallelism)
            };

            // Each worker thread gets its own angle-sum array, so the loop body needs no lock;
            // only the final merge locks.
            Parallel.For<double[]>(0, panelCount, opts,
                () => new double[angleCount],
                (p, state, localAngleSums) =>
                {
                    double weightedSum = 0.0;
                    var panel = panels[p];
                    for (int a = 0; a < angleCount; a++)
                    {
                        bool blocked = IsBeamBlocked(
                            panel.X, panel.Y, panel.Z,
                            azByAngle[a], altByAngle[a],
                            surface,
                            stepMeters, maxRayMeters);
                        double v = blocked ? 1.0 : 0.0;
                        // Each iteration writes only its own row p and slot p, so these shared
                        // arrays need no locking.
                        shade[p, a] = v;
                        localAngleSums[a] += v;
                        weightedSum += v * weightByAngle[a];
                    }
                    // A zero weight sum, for example when no angles are given, yields 0 shade
                    // rather than NaN.
                    weightedPerPanel[p] = weightSum > 0.0 ? weightedSum / weightSum : 0.0;
                    return localAngleSums;
                },
                localAngleSums =>
                {
                    lock (avgLock)
                    {
                        for (int i = 0; i < angleCount; i++) avgByAngle[i] += localAngleSums[i];
                    }
                });

            if (panelCount > 0)
            {
                // With no panels the averages stay 0.
                for (int i = 0; i < angleCount; i++) avgByAngle[i] /= panelCount;
            }

            return new ShadeResult
            {
                ShadeByPanelAndAngle = shade,
                ArrayAverageByAngle = avgByAngle,
                PanelIrradianceWeightedShade = weightedPerPanel,
                SunAngles = sunAngles
            };
        }

        internal static ShadeResult BuildResultFromShadeFlags(
            byte[] shadeFlags,
            int panelCount,
            int angleCount,
            IReadOnlyList<SunAngle> sunAngles)
        {
            if (shadeFlags == null) throw new ArgumentNullException(nameof(shadeFlags));
            if (sunAngles == null) throw new ArgumentNullException(nameof(sunAngles));
            if (panelCount < 0) throw new ArgumentOutOfRangeException(nameof(panelCount));
            if (angleCount < 0) throw new ArgumentOutOfRangeException(nameof(angleCount));
            // The flags are row-major by panel, so panel p's angles start at p × angleCount. The
            // product can overflow for very large counts.
            if (shadeFlags.Length != panelCount * angleCount)
                throw new ArgumentException(
                    "Shade flag count must equal panelCount * angleCount.",
                    nameof(shadeFlags));

            var shade = new double[panelCount, angleCount];
            var avgByAngle = new double[angleCount];
            var weightedPerPanel = new double[panelCount];
            var angleWeights = new double[angleCount];
            double weightSum = 0.0;

            for (int a = 0; a < angleCount; a++)
            {
                double weight = Math.Sin(sunAngles[a].AltitudeDeg * Math.PI / 180.0);
                if (weight < 0.0) weight = 0.0;
                angleWeights[a] = weight;
                weightSum += weight;
            }

            for (int p = 0; p < panelCount; p++)
            {
                double weightedBlocked = 0.0;
                int rowOffset = p * angleCount;
                for (int a = 0; a < angleCount; a++)
                {
                    // Any nonzero byte counts as blocked.
                    double blocked = shadeFlags[rowOffset + a] != 0 ? 1.0 : 0.0;
                    shade[p, a] = blocked;
                    avgByAngle[a] += blocked;
                    weightedBlocked += blocked * angleWeights[a];
                }
                weightedPerPanel[p] = weightSum > 0.0 ? weightedBlocked / weightSum : 0.0;
            }

            if (panelCount > 0)
            {
                for (int a = 0; a < angleCount; a++)
                    avgByAngle[a] /= panelCount;
            }

            return new ShadeResult
            {
                ShadeByPanelAndAngle = shade,
                ArrayAverageByAngle = avgByAngle,
                PanelIrradianceWeightedShade = weightedPerPanel,
                SunAngles = sunAngles
            };
        }

        /// <summary>
        /// Resolves a caller-provided worker cap into a concrete
        /// <see cref="ParallelOptions.MaxDegreeOfParallelism"/> value.
        ///
        /// Non-positive caps use a responsive-machine default unless
        /// <see cref="MaxCpuWorkersEnvironmentVariable"/> contains a positive
        /// integer override.
        /// </summary>
        public static int ResolveMaxCpuWorkers(int requestedMaxDegreeOfParallelism = 0)
        {
            // An explicit positive cap always wins, even over the environment variable.
            if (requestedMaxDegreeOfParallelism > 0)
                return requestedMaxDegreeOfParallelism;

            int envValue;
            // Unparsable, empty or non-positive values fall through to the core-based default.
            if (int.TryParse(
                Environment.GetEnvironmentVariable(MaxCpuWorkersEnvironmentVariable),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out envValue) && envValue > 0)
            {
                return envValue;
            }

            int cores = Math.Max(1, Environment.ProcessorCount);
            // Two cores or fewer run one worker; otherwise half, so 8 cores give 4 workers.
            if (cores <= 2)
                return 1;

            return Math.Max(1, cores / 2);
        }

        /// <summary>
        /// TMY-weighted aggregation.
        ///
        /// Walks every hourly sample in a TMY year. For each, computes the sun
        /// position and the plane-of-array irradiance. The beam part is scaled
        /// by the array-average shade interpolated at the sun position, and the
        /// hour's DNI is added to the nearest sweep bin to weight the per-panel
        /// shade. The sky-diffuse part is reduced by the sky-view factor.
        ///
        /// The per-bin shade matrix from <see cref="Run"/> is re-used, so no
        /// ray-march is repeated per hour.
        /// </summary>
        public static void AggregateWithTmy<THour>(
            ShadeResult result,
            IReadOnlyList<THour> hourly,
            Func<THour, (DateTime utcStamp, double dniWm2, double dhiWm2, double ghiWm2)> hourSelector,
            Func<DateTime, (double azimuthDeg, double altitudeDeg)> sunPositionFn,
            double tiltDeg = 0.0,
            double panelAzimuthDeg = 180.0,
            double albedo = 0.20)
        {
            if (result == null || result.SunAngles == null) return;
            if (hourly == null || hourSelector == null || sunPositionFn == null) return;

            // Build altitude / azimuth axes
            var angles = result.SunAngles;
            var sampled = angles.Count;
            var alts = new SortedSet<double>();
            var azs = new SortedSet<double>();
            foreach (var a in angles) { alts.Add(a.AltitudeDeg); azs.Add(a.AzimuthDeg); }
            var altsList = new List<double>(alts);
            var azsList = new List<double>(azs);
            var idxByAltAz = new Dictionary<(double, double), int>();
            // Keys use exact doubles, so a value of 10.000000001 will not match 10 here.
            foreach (var a in angles) idxByAltAz[(a.AltitudeDeg, a.AzimuthDeg)] = a.Index;

            // Throws if result.SunAngles is empty.
            double altMin = altsList[0];
            double altMax = altsList[altsList.Count - 1];

            double poaSum = 0d, shadedPoaSum = 0d, shadedDiffuseSum = 0d;

            double tilt = tiltDeg * Math.PI / 180.0;
            double cosT = Math.Cos(tilt);
            double diffusePoaFrac = (1.0 + cosT) * 0.5;
            // Ground-reflected fraction (1 – cosβ)/2
            double reflFrac = (1.0 - cosT) * 0.5;

            // DNI accumulated per sweep bin across the year.
            double[] binDniWeight = new double[sampled];
            int panelsCount = result.ShadeByPanelAndAngle.GetLength(0);
            // Per-angle array average = mean shade across panels at each (alt, az).
            double[] panelAvg = new double[sampled];
            for (int a = 0; a < sampled; a++)
            {
                double shadeSum = 0d;
                for (int p = 0; p < panelsCount; p++) shadeSum += result.ShadeByPanelAndAngle[p, a];
                // Math.Max keeps an empty panel set from dividing by zero; every bin then reads as
                // unshaded.
                panelAvg[a] = shadeSum / Math.Max(1, panelsCount);
            }

            double skyViewFactor = ComputeSkyViewFactor(panelAvg, altsList, azsList, idxByAltAz).svf;

            foreach (var sample in hourly)
            {
                var (utc, dni, dhi, ghi) = hourSelector(sample);
                var (azDeg, altDeg) = sunPositionFn(utc);

                double beamPoa = 0d;
                if (altDeg > 0d)
                {
                    double cosAoi = CosAoi(altDeg, azDeg, tiltDeg, panelAzimuthDeg);
                    beamPoa = dni * Math.Max(0.0, cosAoi);
                }

                double diffusePoa, reflectedPoa;
                // A flat panel sees the whole sky and no ground, so the isotropic factors are
                // skipped.
                if (tiltDeg <= 1e-6)
                {
                    diffusePoa = dhi;
                    reflectedPoa = 0d;
                }
                else
                {
                    diffusePoa = dhi * diffusePoaFrac;
                    reflectedPoa = ghi * albedo * reflFrac;
                }
                poaSum += beamPoa + diffusePoa + reflectedPoa;

                if (altDeg > 0d && dni > 0d)
                {
                    // Altitudes outside the swept range clamp to the nearest swept
                    // altitude; the array shade is interpolated bilinearly at the
                    // actual sun position.
                    double altitudeSnap = altDeg < altMin ? altMin : altDeg > altMax ? altMax : altDeg;
                    // Maps any azimuth into [0, 360): -10 becomes 350 and 370 becomes 10.
                    double azimuthNorm = ((azDeg % 360.0) + 360.0) % 360.0;
                    double arrayShadeAtSun = BilinearShadeLookup(panelAvg, altsList, azsList, idxByAltAz, altitudeSnap, azimuthNorm);

                    shadedPoaSum += beamPoa * arrayShadeAtSun;

                    // Find nearest bin for the per-bin DNI accumulation.
                    double aBin = NearestInList(altsList, altitudeSnap);
                    double zBin = NearestInList(azsList, azimuthNorm);
                    // A miss only happens if the grid is not a full rectangle; that hour's DNI is
                    // then dropped from the bin weights.
                    if (idxByAltAz.TryGetValue((aBin, zBin), out int binIdx))
                    {
                        binDniWeight[binIdx] += dni;
                    }
                }

                // Diffuse loss is taken every hour, including night hours where dhi is normally
                // zero.
                shadedDiffuseSum += (1.0 - skyViewFactor) * diffusePoa;
            }
            double totalDni = 0d;
            foreach (var f in binDniWeight) totalDni += f;

            // Per-panel DNI-weighted shade fraction.
            double[] tmyPanelShade = new double[panelsCount];
            double beamFracSum = 0d;
            if (totalDni > 0)
            {
                for (int a = 0; a < sampled; a++)
                {
                    double wA = binDniWeight[a];
                    if (wA <= 0d) continue;
                    double shadedFrac = 0d;
                    for (int p = 0; p < panelsCount; p++)
                    {
                        double s = result.ShadeByPanelAndAngle[p, a];
                        tmyPanelShade[p] += s * wA;
                        shadedFrac += s;
                    }
                    // panelsCount is nonzero here: binDniWeight is only filled when the grid has
                    // bins, and ShadeByPanelAndAngle shares its second dimension with that grid.
                    beamFracSum += shadedFrac / panelsCount * wA;
                }
                for (int p = 0; p < panelsCount; p++)
                    tmyPanelShade[p] /= totalDni;
                // Left at its prior value when no hour had sun and DNI.
                result.BeamShadeTmyWeighted = beamFracSum / totalDni;
            }
            result.PanelShadeTmyWeighted = tmyPanelShade;

            if (poaSum > 0d)
            {
                result.PoaShadeTmyWeighted = shadedPoaSum / poaSum;
                // Adds the diffuse loss on top of the beam loss, both as fractions of the full
                // plane-of-array total, including ground-reflected light.
                result.PoaShadeWithDiffuseTmyWeighted = (shadedPoaSum + shadedDiffuseSum) / poaSum;
            }
            result.SkyViewFactor = skyViewFactor;
        }

        // Helpers used only by AggregateWithTmy.
        private static double CosAoi(double sunAltDeg, double sunAzDeg, double tiltDeg, double panelAzimuthDeg)
        {
            double altRad = sunAltDeg * Math.PI / 180.0;
            double azDif = (sunAzDeg - panelAzimuthDeg) * Math.PI / 180.0;
            double tilt = tiltDeg * Math.PI / 180.0;
            return Math.Sin(altRad) * Math.Cos(tilt)
                 + Math.Cos(altRad) * Math.Sin(tilt) * Math.Cos(azDif);
        }

        /// <summary>
        /// Sky-view factor: the unshaded fraction of the sweep grid, each bin
        /// weighted by sin(alt)·cos(alt) times its altitude band width. Returns the factor and the total weight;
        /// an empty grid yields (1, 0).
        /// </summary>
        private static (double svf, double bilinearValidWeight) ComputeSkyViewFactor(
            double[] arrayShadeByBin,
            List<double> alts,
            List<double> azs,
            Dictionary<(double, double), int> idxByAltAz)
        {
            double numerator = 0d;
            double denomTotal = 0d;
            foreach (var alt in alts)
            {
                double altRad = alt * Math.PI / 180.0;
                double sinAlt = Math.Sin(altRad);
                double cosAlt = Math.Cos(altRad);
                // sin·cos times the row's altitude band width weights bins by their solid-angle share
                // as seen by a horizontal surface. Per degree, sin·cos is about 0.087 at 5°, 0.5 at 45°,
                // and about 0.087 again at 85°.
                double weight = sinAlt * cosAlt * AltitudeBandWidth(alts, alt);
                foreach (var az in azs)
                {
                    // Throws KeyNotFoundException if the angle list is not a full altitude ×
                    // azimuth rectangle.
                    int bin = idxByAltAz[(alt, az)];
                    // Unshaded fraction weighted by solid angle.
                    numerator += (1.0 - arrayShadeByBin[bin]) * weight;
                    denomTotal += weight;
                }
            }
            // With no weight, the sky is treated as fully visible, so diffuse shading adds
            // nothing.
            return denomTotal > 0d
                ? (numerator / denomTotal, denomTotal)
                : (1.0, 0d);
        }

        /// <summary>
        /// Bilinear interpolation in the sweep grid's (altitude, azimuth)
        /// table at arbitrary continuous (alt, az). Altitudes outside the grid
        /// clamp to the first/last altitude; azimuth wraps around 0/360.
        /// </summary>
        private static double BilinearShadeLookup(
            double[] arrayShadeByBin,
            List<double> alts,
            List<double> azs,
            Dictionary<(double, double), int> idxByAltAz,
            double alt,
            double az)
        {
            int altCount = alts.Count;
            int azCount = azs.Count;

            // Find bracketing altitudes along the axis
            int iaLow, iaHigh;
            double ta;
            if (alt <= alts[0])
            {
                iaLow = iaHigh = 0;
                ta = 0d;
            }
            else if (alt >= alts[altCount - 1])
            {
                iaLow = iaHigh = altCount - 1;
                ta = 0d;
            }
            else
            {
                iaLow = 0;
                while (iaLow + 1 < altCount && alts[iaLow + 1] <= alt) iaLow++;
                iaHigh = iaLow + 1;
                ta = (alt - alts[iaLow]) / (alts[iaHigh] - alts[iaLow]);
            }

            // Find bracketing azimuths along the grid (wraparound)
            int iaazLow, iaazHigh;
            double tz;
            double azMax = azs[azCount - 1];
            // Width of the wrap gap from the last azimuth back to the first. With a 10° grid,
            // azMax is 350 and span360 is 10, so az 355 gives tz 0.5 between the 350 and 0
            // columns.
            double span360 = 360.0 - azMax + azs[0];
            if (az >= azMax)
            {
                iaazLow = azCount - 1;
                iaazHigh = 0;
                // Azimuths at or past the last grid column blend toward the first column across
                // the 0/360 seam.
                tz = (az - azMax) / span360;
            }
            else
            {
                iaazLow = 0;
                while (iaazLow + 1 < azCount && azs[iaazLow + 1] <= az) iaazLow++;
                iaazHigh = iaazLow + 1;
                double spanLocal = azs[iaazHigh] - azs[iaazLow];
                // A zero span only arises from a single-column grid; tz stays 0 so the lookup
                // reads one column.
                tz = spanLocal > 0 ? (az - azs[iaazLow]) / spanLocal : 0d;
            }

            // Every (alt, az) pair of the two axes must exist in idxByAltAz or these lookups
            // throw; grids from MakeSunAngleGrid are full rectangles, so they hold.
            double v00 = arrayShadeByBin[idxByAltAz[(alts[iaLow], azs[iaazLow])]];
            double v01 = arrayShadeByBin[idxByAltAz[(alts[iaLow], azs[iaazHigh])]];
            double v10 = arrayShadeByBin[idxByAltAz[(alts[iaHigh], azs[iaazLow])]];
            double v11 = arrayShadeByBin[idxByAltAz[(alts[iaHigh], azs[iaazHigh])]];

            // Bilinear: weight alt first, then az within each altitude.
            return (1.0 - ta) * ((1.0 - tz) * v00 + tz * v01)
                 + ta * ((1.0 - tz) * v10 + tz * v11);
        }

        private static double AltitudeBandWidth(List<double> alts, double alt)
        {
            int i = alts.IndexOf(alt);
            double above = i + 1 < alts.Count ? alts[i + 1] - alt : 0d;
            double below = i > 0 ? alt - alts[i - 1] : above;
            if (above == 0d) above = below;
            double width = 0.5 * (above + below);
            return width > 0d ? width : 1.0;
        }

        private static double NearestInList(List<double> sortedAsc, double v)
        {
            // Binary search for the first element >= v; if every element is smaller, low stops at
            // the last index, so values above the range map to the maximum.
            int low = 0, high = sortedAsc.Count - 1;
            while (low < high)
            {
                int mid = (low + high) / 2;
                if (sortedAsc[mid] < v) low = mid + 1;
                else high = mid;
            }
            // low is the index of first element >= v
            int idx = low;
            // Ties go to the upper element, because the swap only happens on a strictly smaller
            // distance.
            if (idx > 0 && Math.Abs(sortedAsc[idx - 1] - v) < Math.Abs(sortedAsc[idx] - v))
                idx--;
            return sortedAsc[idx];
        }
    }

    /// <summary>
    /// CSV exports of a <see cref="ShadeResult"/>.
    /// </summary>
    public static class ShadingExports
    {
        /// <summary>
        /// Writes the (altitude × azimuth) average-shading matrix as CSV.
        /// </summary>
        public static void WriteAzAlMatrix(string path, ShadeResult result)
        {
            var angles = result.SunAngles;
            var distinctAlts = new List<double>();
            var distinctAzs = new List<double>();
            foreach (var a in angles)
            {
                // List.Contains is linear, so this loop is quadratic in the angle count; fine for
                // the default 468 angles.
                if (!distinctAlts.Contains(a.AltitudeDeg)) distinctAlts.Add(a.AltitudeDeg);
                if (!distinctAzs.Contains(a.AzimuthDeg)) distinctAzs.Add(a.AzimuthDeg);
            }
            distinctAlts.Sort();
            distinctAzs.Sort();

            var indexByKey = new Dictionary<(double, double), int>();
            foreach (var a in angles) indexByKey[(a.AltitudeDeg, a.AzimuthDeg)] = a.Index;

            var sb = new System.Text.StringBuilder();
            sb.Append("Altitude\\Azimuth");
            foreach (var az in distinctAzs) sb.Append(',').Append(az.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine();

            foreach (var alt in distinctAlts)
            {
                sb.Append(alt.ToString(CultureInfo.InvariantCulture));
                foreach (var az in distinctAzs)
                {
                    if (indexByKey.TryGetValue((alt, az), out int idx))
                    {
                        sb.Append(',').Append(result.ArrayAverageByAngle[idx].ToString("F4", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        // Combinations absent from the angle list are written as unshaded.
                        sb.Append(",0.0000");
                    }
                }
                sb.AppendLine();
            }

            // UTF-8 without a byte-order mark, so the header's first cell has no hidden prefix.
            System.IO.File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(false));
        }

        /// <summary>
        /// Writes the per-sun-angle "Beam Shading Loss Factor" table.
        /// Each row is one (Azimuth, Altitude) sweep position with the array-
        /// average shading factor at that position.
        /// </summary>
        public static void WriteSamBeamTable(string path, ShadeResult result)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Solar Azimuth (deg),Solar Altitude (deg),Beam Shading Loss Factor");
            foreach (var angle in result.SunAngles)
            {
                sb.Append(angle.AzimuthDeg.ToString(CultureInfo.InvariantCulture)).Append(',');
                sb.Append(angle.AltitudeDeg.ToString(CultureInfo.InvariantCulture)).Append(',');
                // Reads by Index, which must be the angle's position in ArrayAverageByAngle.
                double v = result.ArrayAverageByAngle[angle.Index];
                sb.Append(v.ToString("F4", CultureInfo.InvariantCulture)).AppendLine();
            }
            System.IO.File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(false));
        }

        /// <summary>
        /// Finer grain export: a header plus one row per (panel, angle),
        /// panelCount × angleCount rows in total.
        /// </summary>
        public static void WritePerPanelTable(string path, ShadeResult result)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("PanelIndex,AzimuthDeg,AltitudeDeg,ShadeFraction");
            int panelCount = result.ShadeByPanelAndAngle.GetLength(0);
            int angleCount = result.ShadeByPanelAndAngle.GetLength(1);
            for (int p = 0; p < panelCount; p++)
            {
                for (int a = 0; a < angleCount; a++)
                {
                    // Assumes SunAngles is in the same order as the columns of
                    // ShadeByPanelAndAngle, as Run builds it.
                    var angle = result.SunAngles[a];
                    sb.Append(p).Append(',');
                    sb.Append(angle.AzimuthDeg.ToString(CultureInfo.InvariantCulture)).Append(',');
                    sb.Append(angle.AltitudeDeg.ToString(CultureInfo.InvariantCulture)).Append(',');
                    sb.Append(result.ShadeByPanelAndAngle[p, a].ToString("F4", CultureInfo.InvariantCulture)).AppendLine();
                }
            }
            System.IO.File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(false));
        }
    }
}
