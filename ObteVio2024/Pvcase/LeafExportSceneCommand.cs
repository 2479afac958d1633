/*
 * Exports the drawing's terrain and any persisted PV arrays as two scene files. The ground grid,
 * and the DSM grid when one exists, are sampled onto one regular row-major height array over the
 * ground grid's extent; the stored array records become ArraySpec entries; both are passed
 * unchanged to the DAE and PVC writers. The files get a shared timestamp in a temp subfolder. Each
 * exit after the drawing check sets LastRunSummary and reports one outcome: failure without
 * terrain, partial with no arrays, success otherwise, failure on any exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.SiteFromMap;
using ObteVio.Performance;

namespace ObteVio.Pvcase
{
    /// <summary>
    /// LEAFEXPORTSCENE – exports LEAFTOPO terrain + every LEAFARRAYS frame to PVsyst-
    /// importable <c>.pvc</c> and <c>.dae</c> 3D scene files with static tilt and
    /// azimuth orientation in a single shot.
    ///
    /// Both files are written, so the user can pick whichever importer dialog their
    /// PVsyst version offers.
    ///
    /// Output: <c>%TEMP%\leaf-shade\&lt;ts&gt;-pvsyst-scene.pvc</c>
    ///         <c>%TEMP%\leaf-shade\&lt;ts&gt;-pvsyst-scene.dae</c>
    /// </summary>
    public class LeafExportSceneCommand
    {
        /// <summary>
        /// Result of the latest run for code outside the command; failure paths set only Succeeded
        /// and Error, so the paths, sizes and counts keep their defaults.
        /// </summary>
        public sealed class ExportSceneRunSummary
        {
            public bool Succeeded { get; set; }
            public string Error { get; set; }
            public string DaePath { get; set; }
            public string PvcPath { get; set; }
            public long DaeBytes { get; set; }
            public long PvcBytes { get; set; }
            public int Rows { get; set; }
            public int Cols { get; set; }
            public bool HasDsm { get; set; }
            public int ArrayCount { get; set; }
        }

        /// <summary>
        /// Static, so it is shared across drawings; the no-drawing exit leaves it untouched, so it
        /// can still hold the previous run's result.
        /// </summary>
        public static ExportSceneRunSummary LastRunSummary { get; private set; }

        [CommandMethod("LEAFEXPORTSCENE")]
        public void LeafExportScene()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                CommandOutcomeReporter.ShowAndTrack(CommandOutcome
                    .Failure("LEAFEXPORTSCENE", "LEAFEXPORTSCENE did not run: no active drawing.",
                        "Open a drawing, then rerun LEAFEXPORTSCENE.", "LEAFEXPORTSCENE"));
                return;
            }
            Editor ed = doc.Editor;
            Database db = doc.Database;
            // Cleared before any work so a summary from an earlier run cannot be mistaken for this
            // one.
            LastRunSummary = null;
            CommandOutcome outcome = CommandOutcome.Start("LEAFEXPORTSCENE");
            using (var __perf = PerformanceCommandRunner.Begin("LEAFEXPORTSCENE", doc)) {
            try
            {
                // The same meters-per-unit factor goes to both grid readers, so ground and DSM
                // heights use one scale.
                double mpu = TrackerSlopeDrawing.ActiveMetersPerUnit();
                TerrainGridInterpolator interp = TrackerCommand.TryReadTerrainInterpolator(db, mpu);
                // Without a ground grid there is no extent to sample, so the command stops here
                // and records zero rows, columns and arrays.
                if (interp == null)
                {
                    LastRunSummary = new ExportSceneRunSummary { Succeeded = false, Error = "No LEAFTOPO grid; run LEAFSITEFROMMAP first." };
                    ed.WriteMessage("\nLEAFEXPORTSCENE: no LEAFTOPO grid - run LEAFSITEFROMMAP first.");
                    outcome.Fail("LEAFEXPORTSCENE did not run: no LEAFTOPO grid.",
                            "Run LEAFSITEFROMMAP first, then rerun LEAFEXPORTSCENE.", "LEAFSITEFROMMAP")
                        .AddCount("terrain_rows", 0).AddCount("terrain_cols", 0).AddCount("arrays", 0);
                    CommandOutcomeReporter.ShowAndTrack(outcome);
                    return;
                }
                // The DSM is optional; when it is null the scene is ground only and the exporters
                // receive a null surface.
                TerrainGridInterpolator dsmInterp = TerrainCommand.TryReadDsmInterpolator(db, mpu);

                // Persisted arrays (LEAFDEFINEARRAY) carry the live state — module spec,
                // tilt, frame counts, anchor X/Y. Round-trip them directly into ArraySpec
                // so the exporter sees the same geometry LEAFARRAY3D did.
                List<LeafArrayRecord> persisted = LeafArrayStore.ReadAll(db);
                List<ArraySpec> arrays = new List<ArraySpec>();
                // With no records the list stays empty, the exporters still run, and the result is
                // later marked partial rather than failed.
                if (persisted.Count > 0)
                {
                    foreach (var r in persisted)
                        arrays.Add(ToSpec(r));
                    ed.WriteMessage($"\nLEAFEXPORTSCENE: using {arrays.Count} persisted array(s):");
                    foreach (var a in arrays)
                        ed.WriteMessage($"\n  {a.Key}: {a.NbModulesX}×{a.NbModulesY}, {2*a.HalfX:F1}×{2*a.HalfY:F1} m, tilt={a.TiltDeg:F1}°, " +
                                        $"azim={a.AzimuthDeg:F1}°, centre=({a.CentreX:F1}, {a.CentreY:F1}).");
                }
                else
                {
                    ed.WriteMessage("\nLEAFEXPORTSCENE: no LEAFARRAYS defined - exporting terrain + DSM only. " +
                                    "Run LEAFDEFINEARRAY then re-export to include PV frames.");
                    outcome.AddWarning("No LEAFARRAYS defined; exported terrain + DSM only. Run LEAFDEFINEARRAY to include PV frames.");
                }

                // The DSM is sampled on the ground grid's rows, columns and extent, so both height
                // arrays line up index by index whatever the DSM's own layout.
                int rows = interp.Rows, cols = interp.Cols;
                double xmin = interp.DrawingXMin, xmax = interp.DrawingXMax,
                       ymin = interp.DrawingYMin, ymax = interp.DrawingYMax;

                double[] ground = ReadGrid(interp, rows, cols, xmin, xmax, ymin, ymax);
                double[] surface = null;
                if (dsmInterp != null)
                    surface = ReadGrid(dsmInterp, rows, cols, xmin, xmax, ymin, ymax);

                string outDir = Path.Combine(Path.GetTempPath(), "leaf-shade");
                Directory.CreateDirectory(outDir);
                string ts = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                string daePath = Path.Combine(outDir, ts + "-pvsyst-scene.dae");
                string pvcPath = Path.Combine(outDir, ts + "-pvsyst-scene.pvc");

                // DAE: geometry only.
                ColladaExporter.Write(daePath, ground, surface, rows, cols,
                    xmin, xmax, ymin, ymax, arrays);

                // PVC: same geometry + per-array tilt/azimuth annotations.
                PvcExporter.Write(pvcPath, ground, surface, rows, cols,
                    xmin, xmax, ymin, ymax, arrays);

                // Sizes are read only after both writes return; if either writer throws, the catch
                // block records the failure instead.
                long daeSize = new FileInfo(daePath).Length;
                long pvcSize = new FileInfo(pvcPath).Length;
                LastRunSummary = new ExportSceneRunSummary
                {
                    Succeeded = true,
                    DaePath = daePath,
                    PvcPath = pvcPath,
                    DaeBytes = daeSize,
                    PvcBytes = pvcSize,
                    Rows = rows,
                    Cols = cols,
                    HasDsm = surface != null,
                    ArrayCount = arrays.Count,
                };
                ed.WriteMessage(
                    $"\nLEAFEXPORTSCENE: {rows}×{cols} grid, {(surface != null ? "ground + obstacles" : "ground only")}, {arrays.Count} array(s)." +
                    $"\nLEAFEXPORTSCENE: DAE → {daePath} ({daeSize:N0} bytes)" +
                    $"\nLEAFEXPORTSCENE: PVC → {pvcPath} ({pvcSize:N0} bytes)" +
                    $"\nLEAFEXPORTSCENE: PVsyst → Near Shadings → Construction/Perspective → File → Import → Import a 3D scene. Use PVC on 8.1.1+, DAE as fallback.\n");
                string summaryArt = "DAE: " + daePath + Environment.NewLine + "PVC: " + pvcPath +
                        Environment.NewLine + "Use PVC on PVsyst 8.1.1+, DAE as fallback.";
                // Terrain-only output counts as partial success so the user is pointed to define
                // arrays.
                if (arrays.Count > 0)
                {
                    outcome.Succeed("LEAFEXPORTSCENE wrote PVsyst shade scene.", summaryArt);
                }
                else
                {
                    outcome.MarkPartial("LEAFEXPORTSCENE wrote terrain-only PVsyst shade scene.", summaryArt);
                }

                outcome.AddCount("terrain_rows", rows)
                    .AddCount("terrain_cols", cols)
                    .AddCount("arrays", arrays.Count)
                    .AddCount("has_dsm", surface != null ? 1 : 0)
                    .AddCount("dae_kb", CountKilobytes(daeSize))
                    .AddCount("pvc_kb", CountKilobytes(pvcSize));
                CommandOutcomeReporter.ShowAndTrack(outcome);
            }
            catch (System.Exception ex)
            {
                // On any exception the summary keeps only the message, and the reported array
                // count is zero.
                LastRunSummary = new ExportSceneRunSummary { Succeeded = false, Error = ex.Message };
                ed.WriteMessage($"\nLEAFEXPORTSCENE error: {ex.Message}\n");
                outcome.Fail("LEAFEXPORTSCENE failed.", ex.Message, "LEAFEXPORTSCENE")
                    .AddCount("arrays", 0);
                CommandOutcomeReporter.ShowAndTrack(outcome);
            }
            }
        }

        /// <summary>
        /// Rounds up to whole kilobytes: 1 byte gives 1, 1024 gives 1, 1025 gives 2; zero or
        /// negative sizes give 0, and very large values are clamped to int.MaxValue.
        /// </summary>
        private static int CountKilobytes(long bytes)
        {
            if (bytes <= 0)
            {
                return 0;
            }

            long kilobytes = (bytes + 1023) / 1024;
            return kilobytes > int.MaxValue ? int.MaxValue : (int)kilobytes;
        }

        // ── ArraySpec round-trip ─────────────────────────────────────────────

        private static ArraySpec ToSpec(LeafArrayRecord r)
        {
            // Estimate the number of frame rows from the y-extent and row pitch.
            int rows = 1;
            // Frame rows are estimated as the full Y extent divided by the row pitch, rounded:
            // HalfY 15 and pitch 6 give 30 / 6 = 5 rows; HalfY 1 and pitch 6 round to 0 and are
            // raised to 1. A missing pitch or extent leaves 1.
            if (r.RowPitchM > 0 && r.HalfY > 0)
            {
                double extent = 2.0 * r.HalfY;
                int est = (int)Math.Round(extent / r.RowPitchM);
                rows = Math.Max(1, est);
            }
            // The record supplies geometry and module data; the frame count in X is fixed at 1,
            // the maintenance margin at 2.0, and a null manufacturer or module name becomes
            // "generic".
            return new ArraySpec
            {
                Key = r.Key,
                CentreX = r.CentreX,
                CentreY = r.CentreY,
                HalfX = r.HalfX,
                HalfY = r.HalfY,
                TiltDeg = r.TiltDeg,
                AzimuthDeg = r.AzimuthDeg,
                ModuleWidthM = r.ModuleWidthM,
                ModuleHeightM = r.ModuleHeightM,
                Orientation = r.Orientation,
                NbModulesX = r.NbModulesX,
                NbModulesY = r.NbModulesY,
                ModuleXSpacingM = r.ModuleXSpacingM,
                ModuleYSpacingM = r.ModuleYSpacingM,
                FramesInX = 1,
                FramesInY = rows,
                MaintenanceMarginM = 2.0,
                ModuleManufacturer = r.ModuleManufacturer ?? "generic",
                ModuleName = r.ModuleName ?? "generic",
            };
        }

        // ── Grid read helper ─────────────────────────────────────────────────

        private static double[] ReadGrid(TerrainGridInterpolator grid, int rows, int cols,
                                         double xMin, double xMax, double yMin, double yMax)
        {
            // The spacing divides by one less than the sample count, so both ends of the extent
            // are sampled: xMin 0, xMax 100 and 11 columns give dX 10 and columns at 0, 10, …,
            // 100. At least two rows and two columns are needed for a finite spacing.
            double dX = (xMax - xMin) / (cols - 1);
            double dY = (yMax - yMin) / (rows - 1);
            var result = new double[rows * cols];

            for (int row = 0; row < rows; row++)
            {
                double y = yMin + row * dY;
                for (int col = 0; col < cols; col++)
                {
                    double x = xMin + col * dX;
                    // Where the interpolator returns no value, height 0.0 is stored.
                    double z = grid.InterpolateZ(x, y) ?? 0.0;
                    // Row-major, with row 0 at yMin and column 0 at xMin; index = row * cols +
                    // col.
                    result[row * cols + col] = z;
                }
            }
            return result;
        }
    }
}
