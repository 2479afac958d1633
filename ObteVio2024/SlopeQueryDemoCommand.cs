/*
 * Builds small elevation grids in memory, creates a TerrainSlopeQuery for each from the given row
 * and column counts, x extent and metres per unit, and records what GetEWSlopeRad returns at one x
 * position. Each probe stores every input next to that value in a Probe object. The whole list is
 * written under a single probes key as indented JSON in the system temp folder. The grids cover
 * flat, rising, falling and uneven surfaces, positions inside, on and outside the x extent, and
 * degenerate sizes, extents and scales.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// LEAFSLOPEQUERYDEMO — probe for TerrainSlopeQuery.GetEWSlopeRad over small
    /// fixed elevation grids. The inputs and results are written as JSON to the
    /// temp folder.
    /// </summary>
    public class SlopeQueryDemoCommand
    {
        [CommandMethod("LEAFSLOPEQUERYDEMO")]
        public void LeafSlopeQueryDemoCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            // Null without an active document; the file is still written but nothing is printed.
            Editor ed = doc?.Editor;
            try
            {
                var probes = new List<Probe>();

                // Shared by many probes. Each group of three values rises 0, 1, 2, and all three
                // groups are identical. The same array instance is passed every time, so every
                // probe's Elevations refers to it.
                double[] ramp = new double[] { 0.0, 1.0, 2.0, 0.0, 1.0, 2.0, 0.0, 1.0, 2.0 };

                // P1 — flat
                AddProbe(probes, "P1_flat", rows: 3, cols: 3,
                    xmin: 0.0, xmax: 10.0, mpu: 1.0,
                    elev: new double[] { 100, 100, 100,  100, 100, 100,  100, 100, 100 },
                    x: 5.0);

                // P2 — uniform ramp
                AddProbe(probes, "P2_ramp", rows: 3, cols: 3,
                    xmin: 0.0, xmax: 10.0, mpu: 1.0, elev: ramp, x: 5.0);

                // P3 — below xmin
                AddProbe(probes, "P3_below_xmin", rows: 3, cols: 3,
                    xmin: 0.0, xmax: 10.0, mpu: 1.0, elev: ramp, x: -5.0);

                // P3b — exact at xmin
                AddProbe(probes, "P3_at_xmin", rows: 3, cols: 3,
                    xmin: 0.0, xmax: 10.0, mpu: 1.0, elev: ramp, x: 0.0);

                // P4 — above xmax
                AddProbe(probes, "P4_above_xmax", rows: 3, cols: 3,
                    xmin: 0.0, xmax: 10.0, mpu: 1.0, elev: ramp, x: 20.0);

                // P4b — exact at xmax
                AddProbe(probes, "P4_at_xmax", rows: 3, cols: 3,
                    xmin: 0.0, xmax: 10.0, mpu: 1.0, elev: ramp, x: 10.0);

                // P5 — single column
                AddProbe(probes, "P5_one_col", rows: 3, cols: 1,
                    xmin: 0.0, xmax: 10.0, mpu: 1.0,
                    elev: new double[] { 1, 2, 3 }, x: 5.0);

                // P6 — xRange<=0
                AddProbe(probes, "P6_degenerate_range", rows: 3, cols: 3,
                    xmin: 5.0, xmax: 5.0, mpu: 1.0, elev: ramp, x: 5.0);

                // P7 — mpu<=0
                AddProbe(probes, "P7_mpu_zero", rows: 3, cols: 3,
                    xmin: 0.0, xmax: 10.0, mpu: 0.0, elev: ramp, x: 5.0);
                // Same inputs as P2_ramp; it is the mpu = 1 counterpart to P7_mpu_zero.
                AddProbe(probes, "P7_mpu_one", rows: 3, cols: 3,
                    xmin: 0.0, xmax: 10.0, mpu: 1.0, elev: ramp, x: 5.0);

                // P8 — NS-direction averaging
                AddProbe(probes, "P8_nsaveraging", rows: 3, cols: 3,
                    xmin: 0.0, xmax: 10.0, mpu: 1.0,
                    elev: new double[] { 0, 0, 0,  0, 1, 2,  0, 2, 4 }, x: 5.0);

                // P9 — descending slope sign
                AddProbe(probes, "P9_descending", rows: 3, cols: 3,
                    xmin: 0.0, xmax: 10.0, mpu: 1.0,
                    elev: new double[] { 2, 1, 0,  2, 1, 0,  2, 1, 0 }, x: 5.0);

                // P10 — metric vs imperial mpu
                AddProbe(probes, "P10_metric", rows: 3, cols: 3,
                    xmin: 0.0, xmax: 10.0, mpu: 1.0, elev: ramp, x: 5.0);
                // Identical to P10_metric except for mpu 0.3048, the number of metres in a foot,
                // so only the unit scale differs.
                AddProbe(probes, "P10_imperial", rows: 3, cols: 3,
                    xmin: 0.0, xmax: 10.0, mpu: 0.3048, elev: ramp, x: 5.0);

                // P12 — exact at xmax
                AddProbe(probes, "P12_at_xmax", rows: 3, cols: 3,
                    xmin: 0.0, xmax: 10.0, mpu: 1.0, elev: ramp, x: 10.0);

                // P13 — mid-interval positions
                AddProbe(probes, "P13_mid_a", rows: 3, cols: 3,
                    xmin: 0.0, xmax: 10.0, mpu: 1.0, elev: ramp, x: 1.0);
                AddProbe(probes, "P13_mid_b", rows: 3, cols: 3,
                    xmin: 0.0, xmax: 10.0, mpu: 1.0, elev: ramp, x: 3.0);
                // 4.99 stays just under 5.0, the x used by most of the other probes.
                AddProbe(probes, "P13_mid_c", rows: 3, cols: 3,
                    xmin: 0.0, xmax: 10.0, mpu: 1.0, elev: ramp, x: 4.99);

                // P14 — rows=0 multi-col
                AddProbe(probes, "P14_zero_rows", rows: 0, cols: 3,
                    xmin: 0.0, xmax: 10.0, mpu: 1.0,
                    elev: new double[0], x: 5.0);

                // Wraps the list in an anonymous object, so the JSON root is an object with a
                // single probes array.
                string json = JsonConvert.SerializeObject(new { probes = probes }, Formatting.Indented);
                // Path.GetTempPath is used here instead of the TEMP variable, so no null path
                // reaches Path.Combine.
                string outPath = Path.Combine(Path.GetTempPath(), "leafslopequery_probes.json");
                File.WriteAllText(outPath, json);

                // Read after the write, so the message reports the real size of the file on disk.
                FileInfo fi = new FileInfo(outPath);
                if (ed != null)
                {
                    ed.WriteMessage($"\nLEAFSLOPEQUERYDEMO -- wrote {fi.Length} bytes ({probes.Count} probes) to {outPath}.");
                    ed.WriteMessage("\n  Probes: P1_flat / P2_ramp / P3_below_xmin / P3_at_xmin / P4_above_xmax / P4_at_xmax / P5_one_col / P6_degenerate_range / P7_mpu_zero / P7_mpu_one / P8_nsaveraging / P9_descending / P10_metric / P10_imperial / P12_at_xmax / P13_mid_a / P13_mid_b / P13_mid_c / P14_zero_rows.");
                    ed.WriteMessage("\n  Invariants: I1 flat / I2 uniform-ramp / I3 below-xmin clamp / I4 above-xmax clamp / I5 cols<2 / I6 xRange<=0 / I7 mpu<=0 norm / I8 NS-average / I9 descending sign / I10 imperial steeper / I11 Py re-impl == C# (1e-12) / I12 xMax clamp / I13 mid-interval linearity / I14 rows=0.");
                }
            }
            catch (Exception ex)
            {
                // Only the message text is shown; with no editor, failures pass silently.
                if (ed != null) ed.WriteMessage($"\nLEAFSLOPEQUERYDEMO error: {ex.Message}");
            }
        }

        /// <summary>
        /// Every call passes an elev array whose length equals rows times cols: 9 for 3 by 3, 3 for
        /// 3 by 1, and 0 when rows is 0.
        /// </summary>
        private static void AddProbe(List<Probe> probes, string label, int rows, int cols,
                                     double xmin, double xmax, double mpu,
                                     double[] elev, double x)
        {
            // Construction happens inside AddProbe, so an exception from the constructor or from
            // GetEWSlopeRad on a degenerate grid stops the whole command and no file is written.
            TerrainSlopeQuery gq = new TerrainSlopeQuery(elev, rows, cols, xmin, xmax, mpu);
            double csharp = gq.GetEWSlopeRad(x);
            // Stores the elevations array reference itself, so serialization writes its contents
            // as they are at write time.
            probes.Add(new Probe
            {
                Label           = label,
                Rows            = rows,
                Cols            = cols,
                DrawingXMin     = xmin,
                DrawingXMax     = xmax,
                MetersPerUnit   = mpu,
                Elevations      = elev,
                DrawingX        = x,
                CsharpSlopeRad  = csharp,
            });
        }

        // Nested class kept private — used only by this command's demo JSON emit.
        private sealed class Probe
        {
            /// <summary>
            /// JsonProperty sets the camel-case key names independently of the C# property names.
            /// </summary>
            [JsonProperty("label")]            public string Label           { get; set; }
            [JsonProperty("rows")]             public int    Rows            { get; set; }
            [JsonProperty("cols")]             public int    Cols            { get; set; }
            [JsonProperty("drawingXMin")]      public double DrawingXMin     { get; set; }
            [JsonProperty("drawingXMax")]      public double DrawingXMax     { get; set; }
            [JsonProperty("metersPerUnit")]    public double MetersPerUnit   { get; set; }
            [JsonProperty("elevations")]       public double[] Elevations    { get; set; }
            [JsonProperty("drawingX")]         public double DrawingX        { get; set; }
            [JsonProperty("csharpSlopeRad")]   public double CsharpSlopeRad  { get; set; }
        }
    }
}
