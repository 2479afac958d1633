using System;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// Manual-verification harness for <see cref="TerrainExporter.ToCsv"/>.
    /// Builds three synthetic terrain grids, exports each to CSV and writes
    /// the bytes to <c>%TEMP%\leafterraincsv_demo_&lt;fixture&gt;.csv</c> so
    /// they can be compared by hand against another export.
    /// </summary>
    public class TerrainCsvDemoCommand
    {
        [CommandMethod("LEAFTERRAINCSVDEMO")]
        public void LeafTerrainCsvDemoCommand()
        {
            // Takes the editor of the active document, so the command needs an open drawing.
            var ed = Autodesk.AutoCAD.ApplicationServices.Core
                .Application.DocumentManager.MdiActiveDocument.Editor;
            try
            {
                // === FIXTURE 1: F1_3X3 ===
                // 3x3 grid with distinct elevations; mpu=1.0.
                var f1 = new TerrainCsvFixture(
                    id: "F1_3X3",
                    rows: 3, cols: 3,
                    xMin: 0.0, xMax: 10.0, yMin: 0.0, yMax: 10.0,
                    mpu: 1.0,
                    elevations: new[] { 100.0, 101.0, 102.0, 103.0, 104.0, 105.0, 106.0, 107.0, 108.0 });

                // === FIXTURE 2: F2_FEET ===
                // Same 3x3 grid and elevations with metersPerUnit=0.3048.
                var f2 = new TerrainCsvFixture(
                    id: "F2_FEET",
                    rows: 3, cols: 3,
                    xMin: 0.0, xMax: 10.0, yMin: 0.0, yMax: 10.0,
                    mpu: 0.3048000000,
                    elevations: new[] { 100.0, 101.0, 102.0, 103.0, 104.0, 105.0, 106.0, 107.0, 108.0 });

                // === FIXTURE 3: F3_RECT ===
                // 4-row x 5-col rectangular grid; minX=0, maxX=40; minY=0, maxY=30.
                // All 20 elevations are zero.
                double[] f3Elevs = new double[20];
                // Twenty zero elevations fill a 4x5 grid; the array length must equal rows*cols
                // for each fixture.
                var f3 = new TerrainCsvFixture(
                    id: "F3_RECT",
                    rows: 4, cols: 5,
                    xMin: 0.0, xMax: 40.0, yMin: 0.0, yMax: 30.0,
                    mpu: 1.0,
                    elevations: f3Elevs);

                var fixtures = new[] { f1, f2, f3 };
                int wrote = 0;
                long totalBytes = 0L;
                foreach (var f in fixtures)
                {
                    var terrain = new TerrainGridInterpolator(
                        f.Elevations, f.Rows, f.Cols,
                        f.XMin, f.XMax, f.YMin, f.YMax,
                        f.Mpu);
                    // The same mpu is passed to both the interpolator and the exporter, so each
                    // fixture's grid and CSV agree on the scale.
                    string csv = TerrainExporter.ToCsv(terrain, f.Mpu);
                    // Fixture-specific filename so each emit can be
                    // inspected independently.
                    string fileName = "leafterraincsv_demo_" + f.Id.Substring(0, 2).ToLowerInvariant() + ".csv";
                    string path = System.IO.Path.Combine(
                        System.IO.Path.GetTempPath(),
                        fileName);
                    // UTF-8 without BOM so the file starts directly with
                    // the header row.
                    var utf8NoBom = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
                    System.IO.File.WriteAllText(path, csv, utf8NoBom);
                    var fi = new System.IO.FileInfo(path);
                    // Byte count is read back from disk after the write, so the reported size is
                    // what the file actually holds with the chosen encoding.
                    totalBytes += fi.Length;
                    wrote++;
                    ed.WriteMessage(
                        "\nLEAFTERRAINCSVDEMO [" + f.Id + "] -- wrote " +
                        $"{fi.Length} bytes to {path} " +
                        $"({f.Rows}x{f.Cols} grid, mpu={f.Mpu:F4}).");
                }
                ed.WriteMessage(
                    $"\nLEAFTERRAINCSVDEMO -- emitted {wrote} " +
                    $"fixture CSVs, {totalBytes} bytes total.");
                // Prints the checks to make by hand against the written files; nothing here
                // verifies them.
                ed.WriteMessage(
                    "\n  Invariants: BYTE_EQUAL / CSV_HEADER / ROW_COUNT / " +
                    "F3_PRECISION / CRLF_TERMINATION / ROW_MAJOR / DIMENSION_ORDER / " +
                    "XY_SCALING / Z_UNSCALED.");
            }
            catch (System.Exception ex)
            {
                // Any failure ends the whole run, so fixtures after the failing one are not
                // written, while files already written stay in the temp folder.
                ed.WriteMessage("\nLEAFTERRAINCSVDEMO error: " + ex.Message);
            }
        }

        // Fixture descriptor: id is the handle printed in the output and
        // used (first two characters) in the file name.
        private readonly struct TerrainCsvFixture
        {
            public readonly string Id;
            public readonly int Rows;
            public readonly int Cols;
            public readonly double XMin;
            public readonly double XMax;
            public readonly double YMin;
            public readonly double YMax;
            public readonly double Mpu;
            public readonly double[] Elevations;

            public TerrainCsvFixture(
                string id, int rows, int cols,
                double xMin, double xMax, double yMin, double yMax,
                double mpu, double[] elevations)
            {
                Id = id;
                Rows = rows;
                Cols = cols;
                XMin = xMin;
                XMax = xMax;
                YMin = yMin;
                YMax = yMax;
                Mpu = mpu;
                Elevations = elevations;
            }
        }
    }
}
