/*
 * Decides, for every pair of panel point and sun position, whether a ray toward the sun hits the
 * terrain, running the test on a GPU through ILGPU. TryRun validates inputs and precomputes
 * per-panel coordinates and per-angle step vectors on the host. It then tries devices in the order
 * EnumerateGpuDevices yields and stops at the first TryRunOnDevice success. A device run uploads
 * the arrays, launches TraceShadeKernel over chunks of tests and copies the byte flags into one
 * panel-major array. That array goes to ShadingEngine.BuildResultFromShadeFlags, while per-device
 * errors are joined into failureReason.
 */
using System;
using System.Collections.Generic;
using ILGPU;
using ILGPU.Runtime;

namespace ObteVio.Shading
{
    /// <summary>
    /// GPU ray tester: per ILGPU accelerator, copies panels/angles/height-grid and launches one thread per
    /// (panel, sun-angle) pair; each thread marches up to <see cref="GpuTraceParams.MaxSteps"/> steps.
    /// Returns false when no CUDA/OpenCL device is present or every launch fails, so callers can fall back
    /// to a CPU path.
    /// </summary>
    public static class ShadingGpuEngine
    {
        // Caps the number of ray tests dispatched (and downloaded) per kernel launch.
        private const int MaxRayTestsPerLaunch = 1_000_000;

        /// <summary>Tries CUDA accelerators first, then other non-CPU (OpenCL) ones, for the given ray-cast test;
        /// succeeds only if all mandatory inputs are present and a kernel actually completes.</summary>
        public static bool TryRun(IReadOnlyList<PanelSample> panels, IReadOnlyList<SunAngle> sunAngles,
            ShadingSurfaceGridSnapshot? surface, double stepMeters, double maxRayMeters,
            out ShadeResult? result, out string backendLabel, out string failureReason)
        {
            // Out values start defined so every early return leaves them set.
            result = null;
            backendLabel = "";
            failureReason = "";

            if (panels == null || sunAngles == null || surface == null)
            {
                failureReason = "missing GPU input.";
                return false;
            }

            if (panels.Count == 0 || sunAngles.Count == 0)
            {
                failureReason = "empty panel or sun-angle input.";
                return false;
            }

            if (stepMeters <= 0 || maxRayMeters <= 0)
            {
                failureReason = "invalid ray-step parameters.";
                return false;
            }

            // Determinant of the 2x2 frame made of the X and Y axis vectors; near zero means the
            // axes are parallel and the kernel's inverse mapping would divide by zero. For
            // example, XAxis=(10,0) and YAxis=(0,5) give det=50.
            var det = surface.XAxisX * surface.YAxisY - surface.XAxisY * surface.YAxisX;
            if (Math.Abs(det) <= 1e-12)
            {
                failureReason = "invalid terrain grid frame.";
                return false;
            }

            var panelCount = panels.Count;
            var angleCount = sunAngles.Count;
            // checked throws OverflowException when panels x angles exceeds int range; this line
            // sits before the try block, so that exception leaves TryRun.
            var totalTests = checked(panelCount * angleCount);
            // The 1e-9 keeps exact ratios from rounding down, e.g. maxRayMeters=100,
            // stepMeters=0.5 gives 200 steps; the result is never below 1.
            var maxSteps = Math.Max(1, (int)Math.Floor((maxRayMeters / stepMeters) + 1e-9));

            // Panel coordinates go into separate arrays because the kernel takes one dense double
            // view per component.
            var panelX = new double[panelCount];
            var panelY = new double[panelCount];
            var panelZ = new double[panelCount];
            for (int i = 0; i < panelCount; i++)
            {
                panelX[i] = panels[i].X;
                panelY[i] = panels[i].Y;
                panelZ[i] = panels[i].Z;
            }

            // Per-angle step delta pre-applied on the host so the kernel only adds.
            var angleDx = new double[angleCount];
            var angleDy = new double[angleCount];
            var angleDz = new double[angleCount];
            for (int i = 0; i < angleCount; i++)
            {
                // Azimuth 0 points along +Y and 90 along +X, since X uses sine and Y uses cosine.
                var azimuth = sunAngles[i].AzimuthDeg * Math.PI / 180.0;
                var altitude = sunAngles[i].AltitudeDeg * Math.PI / 180.0;
                angleDx[i] = Math.Sin(azimuth) * stepMeters;
                angleDy[i] = Math.Cos(azimuth) * stepMeters;
                // Rise per horizontal step is tan(altitude) times the step, e.g. altitude 45 and
                // step 1 gives dz=1. An altitude at or below 0 gives dz <= 0, which the kernel
                // marks shaded.
                angleDz[i] = Math.Tan(altitude) * stepMeters;
            }

            var surfaceParams = new GpuSurfaceParams
            {
                Rows = surface.Rows,
                Cols = surface.Cols,
                OriginX = surface.OriginX,
                OriginY = surface.OriginY,
                XAxisX = surface.XAxisX,
                XAxisY = surface.XAxisY,
                YAxisX = surface.YAxisX,
                YAxisY = surface.YAxisY,
                Det = det
            };

            try
            {
                // Only non-CPU accelerators are registered. The context is disposed when TryRun
                // returns, after results are already on the host.
                using var context = Context.Create(builder => builder.AllAccelerators(d => d.AcceleratorType != AcceleratorType.CPU));

                var errors = new List<string>();
                var anyDevice = false;
                // The first device that succeeds ends the loop; later devices are not tried.
                foreach (var device in EnumerateGpuDevices(context))
                {
                    anyDevice = true;
                    if (TryRunOnDevice(context, device,
                        panelX, panelY, panelZ, angleDx, angleDy, angleDz, surface.Elevations,
                        totalTests, surfaceParams, maxSteps, panelCount, angleCount, sunAngles,
                        out result, out backendLabel, out var deviceError))
                    {
                        return true;
                    }

                    errors.Add($"{device.AcceleratorType} {device.Name}: {deviceError}");
                }

                // Without any device the reason says so; otherwise it lists each device's error
                // joined by "; ".
                failureReason = anyDevice
                    ? string.Join("; ", errors)
                    : "no CUDA/OpenCL accelerator found.";

                return false;
            }
            catch (Exception ex)
            {
                // Covers exceptions from context creation or device enumeration.
                failureReason = ex.Message;
                result = null;
                return false;
            }
        }

        // CUDA devices come first, then any other non-CPU accelerator.
        private static IEnumerable<Device> EnumerateGpuDevices(Context context)
        {
            // First pass yields only CUDA devices.
            foreach (var device in context)
            {
                if (device.AcceleratorType != AcceleratorType.Cuda)
                    continue;

                yield return device;
            }

            // Second pass yields every remaining non-CPU device, so no device is yielded twice.
            foreach (var device in context)
            {
                if (device.AcceleratorType == AcceleratorType.CPU || device.AcceleratorType == AcceleratorType.Cuda)
                    continue;

                yield return device;
            }
        }

        private static bool TryRunOnDevice(Context context, Device device,
            double[] panelX, double[] panelY, double[] panelZ,
            double[] angleDx, double[] angleDy, double[] angleDz,
            double[] elevations, int totalTests,
            GpuSurfaceParams surfaceParams, int maxSteps,
            int panelCount, int angleCount, IReadOnlyList<SunAngle> sunAngles,
            out ShadeResult? result, out string backendLabel, out string failureReason)
        {
            result = null;
            backendLabel = "";
            failureReason = "";

            try
            {
                // The accelerator and all buffers are disposed on every exit, after the flags have
                // been copied to host memory.
                using var accelerator = device.CreateAccelerator(context);
                using var panelXBuf = accelerator.Allocate1D(panelX);
                using var panelYBuf = accelerator.Allocate1D(panelY);
                using var panelZBuf = accelerator.Allocate1D(panelZ);
                using var angleDxBuf = accelerator.Allocate1D(angleDx);
                using var angleDyBuf = accelerator.Allocate1D(angleDy);
                using var angleDzBuf = accelerator.Allocate1D(angleDz);
                using var elevationBuf = accelerator.Allocate1D(elevations);

                // The label is set before kernel loading and cleared again in the catch, so a
                // failed device never reports a backend.
                backendLabel = $"{accelerator.AcceleratorType} {accelerator.Name}";
                // Compiles TraceShadeKernel for this accelerator; each call launches one thread
                // per index in the given length.
                var kernel = accelerator.LoadAutoGroupedStreamKernel
                    <Index1D,
                    ArrayView1D<double, Stride1D.Dense>, ArrayView1D<double, Stride1D.Dense>, ArrayView1D<double, Stride1D.Dense>,
                    ArrayView1D<double, Stride1D.Dense>, ArrayView1D<double, Stride1D.Dense>, ArrayView1D<double, Stride1D.Dense>,
                    ArrayView1D<double, Stride1D.Dense>, ArrayView1D<byte, Stride1D.Dense>,
                    GpuSurfaceParams, GpuTraceParams>(TraceShadeKernel);

                // Collects the flags of all chunks in panel-major order, one byte per test.
                var flatShade = new byte[totalTests];

                // Splits the work into launches of at most MaxRayTestsPerLaunch, e.g. 2,500,000
                // tests run as 1,000,000, 1,000,000 and 500,000.
                for (var offset = 0; offset < totalTests; offset += MaxRayTestsPerLaunch)
                {
                    var chunkLength = Math.Min(MaxRayTestsPerLaunch, totalTests - offset);
                    // Each chunk's output buffer holds chunkLength bytes, and the kernel writes at
                    // the chunk-local index.
                    using var shadeOut = accelerator.Allocate1D<byte>(chunkLength);
                    var trace = new GpuTraceParams
                    {
                        PanelCount = panelCount,
                        AngleCount = angleCount,
                        MaxSteps = maxSteps,
                        TestOffset = offset
                    };

                    kernel(chunkLength, panelXBuf.View, panelYBuf.View, panelZBuf.View, angleDxBuf.View, angleDyBuf.View, angleDzBuf.View,
                        elevationBuf.View, shadeOut.View, surfaceParams, trace);
                    // Waits for the kernel to finish before its output is read back.
                    accelerator.Synchronize();

                    var chunk = new byte[chunkLength];
                    shadeOut.View.CopyToCPU(chunk);
                    // Places the chunk at its global offset so flatShade lines up with
                    // panel*angleCount+angle.
                    Array.Copy(chunk, 0, flatShade, offset, chunkLength);
                }

                result = ShadingEngine.BuildResultFromShadeFlags(flatShade, panelCount, angleCount, sunAngles);
                return true;
            }
            catch (Exception ex)
            {
                failureReason = ex.Message;
                result = null;
                backendLabel = "";
                return false;
            }
        }

        /// <summary>
        /// Passed to the kernel by value; it holds only ints and doubles.
        /// </summary>
        public struct GpuSurfaceParams
        {
            public int Rows;
            public int Cols;
            public double OriginX;
            public double OriginY;
            public double XAxisX;
            public double XAxisY;
            public double YAxisX;
            public double YAxisY;
            public double Det;
        }

        public struct GpuTraceParams
        {
            public int PanelCount;
            public int AngleCount;
            public int MaxSteps;
            /// <summary>
            /// Global index of the chunk's first test; the kernel adds its local thread index to
            /// it.
            /// </summary>
            public int TestOffset;
        }

        // Per-thread (panel, angle) ray-march: project the panel XY into the terrain grid frame, then march up to
        // MaxSteps; the test is shaded the instant the ray dips below bilinear-interpolated terrain height.
        private static void TraceShadeKernel(
            Index1D index,
            ArrayView1D<double, Stride1D.Dense> panelX,
            ArrayView1D<double, Stride1D.Dense> panelY,
            ArrayView1D<double, Stride1D.Dense> panelZ,
            ArrayView1D<double, Stride1D.Dense> angleDx,
            ArrayView1D<double, Stride1D.Dense> angleDy,
            ArrayView1D<double, Stride1D.Dense> angleDz,
            ArrayView1D<double, Stride1D.Dense> elevations,
            ArrayView1D<byte, Stride1D.Dense> shadeOut,
            GpuSurfaceParams surface,
            GpuTraceParams trace)
        {
            var localIndex = (int)index;
            var flatIndex = trace.TestOffset + localIndex;
            // Threads beyond the chunk or beyond the total test count write nothing.
            if (localIndex >= shadeOut.Length || flatIndex >= trace.PanelCount * trace.AngleCount)
                return;

            // Decodes the panel-major index, e.g. AngleCount=24 and flatIndex=50 give panel 2,
            // angle 2.
            var panelIndex = flatIndex / trace.AngleCount;
            var angleIndex = flatIndex - panelIndex * trace.AngleCount;

            // A sun at or below the horizon counts as shaded without marching.
            if (angleDz[angleIndex] <= 0)
            {
                shadeOut[localIndex] = 1;
                return;
            }

            var sx = panelX[panelIndex];
            var sy = panelY[panelIndex];
            var sz = panelZ[panelIndex];
            var dx = angleDx[angleIndex];
            var dy = angleDy[angleIndex];
            var dz = angleDz[angleIndex];

            // Marching starts at step 1, so the panel's own location is never compared with the
            // terrain.
            for (int step = 1; step <= trace.MaxSteps; step++)
            {
                var x = sx + step * dx;
                var y = sy + step * dy;
                var rayZ = sz + step * dz;

                var relX = x - surface.OriginX;
                var relY = y - surface.OriginY;
                // Solves rel = u*XAxis + v*YAxis by Cramer's rule, so u and v span 0 to 1 across
                // the grid. With XAxis=(10,0), YAxis=(0,5), det=50 and rel=(5,2.5), this gives
                // u=0.5 and v=0.5.
                var u = (relX * surface.YAxisY - relY * surface.YAxisX) / surface.Det;
                var v = (surface.XAxisX * relY - surface.XAxisY * relX) / surface.Det;

                // u scales to columns and v to rows.
                var gridX = u * (surface.Cols - 1);
                var gridY = v * (surface.Rows - 1);

                // A ray that leaves the grid is unshaded; no further steps are tested.
                if (gridX < 0 || gridY < 0 || gridX > surface.Cols - 1 || gridY > surface.Rows - 1)
                {
                    shadeOut[localIndex] = 0;
                    return;
                }

                // Truncation gives the lower corner. Clamping to Cols-2/Rows-2 keeps col1/row1 in
                // range at the far edge, where tx or ty then becomes 1.
                var col0 = (int)gridX;
                var row0 = (int)gridY;
                if (col0 > surface.Cols - 2) col0 = surface.Cols - 2;
                if (row0 > surface.Rows - 2) row0 = surface.Rows - 2;
                var col1 = col0 + 1;
                var row1 = row0 + 1;
                var tx = gridX - col0;
                var ty = gridY - row0;

                // Elevations are row-major: index = row * Cols + col.
                var z00 = elevations[row0 * surface.Cols + col0];
                var z10 = elevations[row0 * surface.Cols + col1];
                var z01 = elevations[row1 * surface.Cols + col0];
                var z11 = elevations[row1 * surface.Cols + col1];
                // Bilinear blend of the four corners, weighted by the fractional offsets tx and
                // ty.
                var terrainZ = (1 - ty) * ((1 - tx) * z00 + tx * z10) + ty * ((1 - tx) * z01 + tx * z11);

                // Strict comparison: a ray exactly at terrain height is not shaded.
                if (rayZ < terrainZ)
                {
                    shadeOut[localIndex] = 1;
                    return;
                }
            }

            // No step went below the terrain within MaxSteps, so the test is unshaded.
            shadeOut[localIndex] = 0;
        }
    }

    /// <summary>
    /// Flattened view of the terrain height grid used by the GPU shade kernel: row-major elevations
    /// (no <see cref="VegetationTerrainGrid" /> jagged arrays) plus the grid's world->row/col affine frame
    /// so the kernel can bilinear-interpolate <c>Z</c>.
    /// </summary>
    public sealed class ShadingSurfaceGridSnapshot
    {
        public ShadingSurfaceGridSnapshot(double[] elevations, int rows, int cols, double originX, double originY,
            double xAxisX, double xAxisY, double yAxisX, double yAxisY)
        {
            // Requires at least a 2x2 grid whose elevation array length is exactly rows*cols,
            // which the kernel's row-major indexing relies on.
            if (elevations == null) throw new ArgumentNullException(nameof(elevations));
            if (rows < 2) throw new ArgumentOutOfRangeException(nameof(rows));
            if (cols < 2) throw new ArgumentOutOfRangeException(nameof(cols));
            if (elevations.Length != rows * cols) throw new ArgumentException("Elevation count must equal rows * cols.", nameof(elevations));

            // Stores the caller's array reference itself, so later changes to that array are
            // visible through Elevations.
            Elevations = elevations;
            Rows = rows;
            Cols = cols;
            OriginX = originX;
            OriginY = originY;
            XAxisX = xAxisX;
            XAxisY = xAxisY;
            YAxisX = yAxisX;
            YAxisY = yAxisY;
        }

        public double[] Elevations { get; }
        public int Rows { get; }
        public int Cols { get; }
        public double OriginX { get; }
        public double OriginY { get; }
        public double XAxisX { get; }
        public double XAxisY { get; }
        public double YAxisX { get; }
        public double YAxisY { get; }
    }
}
