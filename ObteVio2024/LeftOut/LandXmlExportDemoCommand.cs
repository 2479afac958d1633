using System;
using System.IO;
using System.Text;

using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// LEAFLANDXMLDEMO — temporary dev/test command. Synthesizes a
    /// 21x21 sine field via <c>TerrainCommand.PersistElevationGrid</c>,
    /// reads it back via
    /// <c>TrackerCommand.TryReadTerrainInterpolator</c>, then exports
    /// the same grid twice via <c>TerrainExporter.ToLandXml</c> — once in
    /// <c>Fixed</c> mode and once in <c>Delaunay</c> mode — and writes
    /// both to %TEMP% for inspection.
    ///
    /// The seeded terrain data remains in the drawing and overwrites any
    /// LEAFTOPO data the user had loaded, so the user is expected to reload
    /// their real terrain after running this demo.
    /// </summary>
    public class LandXmlExportDemoCommand
    {
        /// <summary>
        /// This demo overwrites the drawing's stored terrain and writes two files to the temp
        /// folder, so a real site's terrain must be reloaded afterwards.
        /// </summary>
        [CommandMethod("LEAFLANDXMLDEMO")]
        public void LeafLandXmlDemoCommand()
        {
            Document      doc  = Application.DocumentManager.MdiActiveDocument;
            Database      db   = doc.Database;
            Editor        ed   = doc.Editor;

            try
            {
                // -- 1. Synthesize a 21x21 sine field at 10 m spacing.
                const int    rows       = 21;
                // A 21 × 21 grid over a 200-unit span gives 10-unit spacing: (100 - (-100)) / 20 =
                // 10.
                const int    cols       = 21;
                const double xMin       = -100.0, xMax = 100.0;
                const double yMin       = -100.0, yMax = 100.0;
                // One metre per drawing unit keeps drawing coordinates and metres the same, so the
                // synthetic field needs no scaling.
                double       mpu        = 1.0;                       // 1 m/drawing unit
                double[]     elevations = new double[rows * cols];

                // 2 π / 200 ≈ 0.031415926535897934
                const double k = 2.0 * Math.PI / 200.0;
                // Dividing by cols - 1 makes the first and last nodes land exactly on xMin and
                // xMax.
                double cellX = (xMax - xMin) / (cols - 1);
                double cellY = (yMax - yMin) / (rows - 1);

                for (int r = 0; r < rows; r++)
                {
                    // Index r runs from south to north, so row 0 is the yMin edge and the
                    // elevation array is stored row-major from the south.
                    double drawY = yMin + r * cellY;
                    for (int c = 0; c < cols; c++)
                    {
                        double drawX = xMin + c * cellX;
                        // With k = 2π/200 one full sine period spans the 200-unit extent, so z
                        // stays within ±2 m; at (50, 0) z = 2·sin(π/2)·cos(0) = 2.
                        elevations[r * cols + c] =
                            2.0 * Math.Sin(k * drawX) * Math.Cos(k * drawY);
                    }
                }

                // -- 2. Persist via TerrainCommand.PersistElevationGrid,
                //       passing explicit drawing-unit extents.
                TerrainCommand.PersistElevationGrid(
                    db, elevations, rows, cols,
                    xMin, xMax, yMin, yMax);
                // The message names the formula so the exported Z values can be checked by hand
                // against it.
                ed.WriteMessage("\nLEAFLANDXMLDEMO - seeded synthetic LEAFTOPO XRecord " +
                                $"({rows}x{cols} grid, z = 2 sin(2pi x/200) cos(2pi y/200) m).");

                // -- 3. Read back via TrackerCommand.TryReadTerrainInterpolator.
                TerrainGridInterpolator grid =
                    TrackerCommand.TryReadTerrainInterpolator(db, mpu);
                // A null here means the grid just written could not be read back, which is the
                // round-trip fault this demo exists to catch.
                if (grid == null)
                {
                    ed.WriteMessage("\nLEAFLANDXMLDEMO: TryReadTerrainInterpolator returned null " +
                                    "after PersistElevationGrid - round-trip FAILED.");
                    return;
                }

                // -- 4. Export both Fixed and Delaunay variants for inspection.
                string tmpDir   = Path.GetTempPath();
                // Fixed file names mean each run replaces the previous run's output.
                string fixedOut = Path.Combine(tmpDir, "leaflandxml_fixed.xml");
                string delOut   = Path.Combine(tmpDir, "leaflandxml_delaunay.xml");

                string fixedXml = TerrainExporter.ToLandXml(grid, "LEAFLANDXMLDEMO", mpu,
                    TerrainExporter.TriangulationMode.Fixed);
                File.WriteAllText(fixedOut, fixedXml, Encoding.UTF8);

                // Both modes export the same grid, so differences between the two files come only
                // from the triangulation.
                string delXml = TerrainExporter.ToLandXml(grid, "LEAFLANDXMLDEMO", mpu,
                    TerrainExporter.TriangulationMode.Delaunay);
                File.WriteAllText(delOut, delXml, Encoding.UTF8);

                // -- 5. Report.
                int expectedPoints    = rows * cols;
                // 20 × 20 cells × 2 = 800 triangles and 441 points are the counts each file should
                // contain.
                int expectedTriangles = (rows - 1) * (cols - 1) * 2;
                ed.WriteMessage($"\n  Wrote Fixed    LandXML: {fixedOut}  ({fixedXml.Length} chars)");
                ed.WriteMessage($"\n  Wrote Delaunay LandXML: {delOut}  ({delXml.Length} chars)");
                ed.WriteMessage($"\n  Expected: {expectedPoints} points, " +
                                $"{expectedTriangles} triangles in each.");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nLEAFLANDXMLDEMO error: " + ex.Message);
            }
        }
    }
}
