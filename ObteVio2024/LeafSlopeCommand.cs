/*
 * Asks for meters per drawing unit and reads the LEAFTOPO terrain interpolator through
 * TrackerCommand. SlopeHeatmapCalculator then turns that terrain into cells, each with bounds, a
 * slope percent and a bucket. The command counts the cells in each bucket, tracks the steepest
 * slope, and draws one ACI-colored Solid per cell on layer LEAF-SLOPE in a single transaction.
 * Once a drawing exists, a CommandOutcome is started and then failed or succeeded along each path.
 * The finally block shows and tracks it, so cancellations, missing terrain, tiny grids and
 * exceptions each report exactly once.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// LEAFSLOPE — classifies the LEAFTOPO grid into three slope buckets
    /// (&lt;5% green / 5–15% yellow / &gt;15% red) and draws them as filled
    /// Solid entities on drawing layer LEAF-SLOPE.
    /// </summary>
    public class LeafSlopeCommand
    {
        /// <summary>
        /// The same name is used to create the layer and to place every Solid on it.
        /// </summary>
        internal const string SlopeLayerName = "LEAF-SLOPE";

        [CommandMethod("LEAFSLOPE")]
        public void LeafSlope()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // No outcome has been started at this point, so this path builds and reports its own
            // failure outcome.
            if (doc is null)
            {
                CommandOutcomeReporter.ShowAndTrack(CommandOutcome.Failure(
                    "LEAFSLOPE",
                    "LEAFSLOPE did not run: no active drawing.",
                    "Open a drawing, then rerun LEAFSLOPE.",
                    "LEAFSLOPE"));
                return;
            }
            var db = doc.Database;
            var ed = doc.Editor;
            CommandOutcome outcome = CommandOutcome.Start("LEAFSLOPE");

            try
            {
                double metersPerUnit = PromptUnits(ed);
                // A NaN result is treated as the user cancelling the unit prompt.
                if (double.IsNaN(metersPerUnit))
                {
                    outcome.Fail(
                        "LEAFSLOPE cancelled: no drawing unit selected.",
                        "No slope heatmap was drawn.",
                        "LEAFSLOPE");
                    return;
                }

                // A null interpolator means no LEAFTOPO terrain is stored in this database.
                TerrainGridInterpolator? interp = TrackerCommand.TryReadTerrainInterpolator(db, metersPerUnit, null);
                if (interp is null)
                {
                    ed.WriteMessage("\nLEAFSLOPE: no LEAFTOPO terrain data found. Run LEAFTOPO first to import terrain before using LEAFSLOPE.");
                    outcome.Fail(
                        "LEAFSLOPE did not draw: no LEAFTOPO terrain found.",
                        "Run LEAFTOPOFROM3DFACES or LEAFSITEFROMMAP first to seed terrain.",
                        "LEAFTOPOFROM3DFACES");
                    return;
                }

                List<SlopeHeatmapCalculator.SlopeCell> cells = SlopeHeatmapCalculator.ComputeCells(interp);
                // An empty cell list is treated as a grid smaller than 2×2 nodes.
                if (cells.Count == 0)
                {
                    outcome.Fail(
                        "LEAFSLOPE did not draw: terrain grid is too small.",
                        "Need at least a 2x2 LEAFTOPO grid to classify slope.",
                        "LEAFTOPOFROM3DFACES");
                    ed.WriteMessage("\nLEAFSLOPE: terrain grid is too small to classify (need at least 2×2 nodes).");
                    return;
                }

                int green = 0;
                int yellow = 0;
                int red = 0;
                // The maximum starts at zero, so the reported value is never negative. A bucket
                // outside the three cases is drawn but not counted.
                double maxSlope = 0.0;
                foreach (SlopeHeatmapCalculator.SlopeCell cell in cells)
                {
                    if (cell.SlopePercent > maxSlope) maxSlope = cell.SlopePercent;
                    switch (cell.Bucket)
                    {
                        case SlopeBucket.Green:  green++;  break;
                        case SlopeBucket.Yellow: yellow++; break;
                        case SlopeBucket.Red:    red++;    break;
                    }
                }

                // Drawing happens after counting. If DrawCells throws, the catch below marks the
                // outcome failed.
                DrawCells(db, cells);

                ed.WriteMessage(
                    $"\nLEAFSLOPE complete on layer {SlopeLayerName}:" +
                    $"\n  Cells classified : {cells.Count}" +
                    $"\n  Green  (<5%)     : {green}" +
                    $"\n  Yellow (5-15%)   : {yellow}" +
                    $"\n  Red    (>15%)    : {red}" +
                    $"\n  Max slope        : {maxSlope:F2}%");

                outcome.Succeed(
                    "LEAFSLOPE drew slope heatmap.",
                    $"Drew {cells.Count} classified cell(s) on {SlopeLayerName}.",
                    BuildOutcomeCounts(cells.Count, green, yellow, red, maxSlope));
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\nLEAFSLOPE error: {ex.Message}");
                outcome.Fail(
                    $"LEAFSLOPE failed: {ex.Message}",
                    ex.ToString(),
                    "LEAFSLOPE");
            }
            finally
            {
                CommandOutcomeReporter.ShowAndTrack(outcome);
            }
        }

        /// <summary>
        /// Every count is clamped to zero or more. The maximum slope is stored in hundredths as a
        /// rounded integer, so 17.456% becomes 1746. Keys are matched case-insensitively.
        /// </summary>
        internal static Dictionary<string, int> BuildOutcomeCounts(
            int cells,
            int green,
            int yellow,
            int red,
            double maxSlope)
        {
            return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                ["cells"] = Math.Max(0, cells),
                ["green_cells"] = Math.Max(0, green),
                ["yellow_cells"] = Math.Max(0, yellow),
                ["red_cells"] = Math.Max(0, red),
                ["max_slope_pct_x100"] = Math.Max(0, (int)Math.Round(maxSlope * 100.0))
            };
        }

        /// <summary>
        /// Prompt for meters-per-unit.
        /// </summary>
        private static double PromptUnits(Editor ed)
        {
            // The caller treats a NaN result from this prompt as no unit chosen.
            return TerrainUnitsPrompt.PromptMetersPerDrawingUnit(ed, false);
        }

        /// <summary>
        /// Append each cell as a Solid entity on the LEAF-SLOPE layer.
        /// </summary>
        private static void DrawCells(Database db, IReadOnlyList<SlopeHeatmapCalculator.SlopeCell> cells)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Cells go into whichever space is current, opened for write.
                var btr = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

                // The layer must exist before any Solid names it, so it is ensured inside the same
                // transaction first.
                EnsureLayer(db, tr);

                foreach (SlopeHeatmapCalculator.SlopeCell cell in cells)
                {
                    // A Solid fills its third and fourth points in swapped order. Listing the
                    // corners as X0Y0, X1Y0, X0Y1, X1Y1 therefore yields a filled rectangle rather
                    // than a crossed bow-tie.
                    var solid = new Solid(
                        new Point3d(cell.X0, cell.Y0, 0.0),
                        new Point3d(cell.X1, cell.Y0, 0.0),
                        new Point3d(cell.X0, cell.Y1, 0.0),
                        new Point3d(cell.X1, cell.Y1, 0.0))
                    {
                        Layer = SlopeLayerName,
                        Color = Color.FromColorIndex(ColorMethod.ByAci,
                                    SlopeHeatmapCalculator.AciForBucket(cell.Bucket))
                    };
                    btr.AppendEntity(solid);
                    // Each new Solid must be registered with the transaction, or it is not
                    // properly added to the database on commit.
                    tr.AddNewlyCreatedDBObject(solid, true);
                }

                // Nothing persists unless Commit is reached; an exception mid-loop discards every
                // cell drawn so far.
                tr.Commit();
            }
        }

        /// <summary>
        /// Create the LEAF-SLOPE layer if it does not already exist.
        /// Must be called within an active transaction.
        /// </summary>
        private static void EnsureLayer(Database db, Transaction tr)
        {
            var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // An existing layer is left as it is, including its color.
            if (layerTable.Has(SlopeLayerName)) return;

            // The table is opened for write only when a layer actually has to be added.
            layerTable.UpgradeOpen();
            var layer = new LayerTableRecord
            {
                Name  = SlopeLayerName,
                Color = Color.FromColorIndex(ColorMethod.ByAci, 3)  // green as fallback
            };
            layerTable.Add(layer);
            tr.AddNewlyCreatedDBObject(layer, true);
        }
    }
}
