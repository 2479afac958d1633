/*
 * Builds an 11 x 11 synthetic elevation grid, wraps it in a TerrainGridInterpolator, and defines
 * four pads: three rectangles and a triangle, each with its own proposed elevation. It passes them
 * to GradingCalculator.ComputeFlatPerPad and turns the report into CSV text with one PAD row per
 * pad and a closing TOTAL row. The CSV is saved in the temp folder, and the byte count and totals
 * are echoed to the AutoCAD editor. Any exception thrown inside the try, including ComputeFlat's
 * argument checks, ends as a single error message on the editor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ObteVio
{
    /// <summary>
    /// Demo command: computes per-pad cut/fill volumes over a synthetic sloped terrain
    /// and writes the per-pad rows plus a TOTAL row to a CSV file in the temp folder.
    /// </summary>
    public class GradeMultiPadDemoCommand
    {
        [CommandMethod("LEAFGRADEMULTIPADDEMO")]
        public void LeafGradeMultiPadDemoCommand()
        {
            // The editor is fetched before the try so that the catch block has somewhere to write.
            Editor ed = AcadApp.DocumentManager.MdiActiveDocument.Editor;
            try
            {
                // Synthetic 11 x 11 terrain grid: 100 m base, +0.1 m per column, +0.2 m per row
                var elevations = new double[121];
                for (int row = 0; row < 11; row++)
                {
                    for (int col = 0; col < 11; col++)
                    {
                        // Row-major layout: row 2, col 3 lands at index 25 with 100 + 0.3 + 0.4 =
                        // 100.7, and the values run from 100.0 at (0,0) to 103.0 at (10,10).
                        elevations[row * 11 + col] = 100.0 + 0.1 * col + 0.2 * row;
                    }
                }
                var terrain = new TerrainGridInterpolator(elevations, 11, 11, 0.0, 100.0, 0.0, 100.0, 1.0);

                var pads = new List<GradingCalculator.PadSpec>
                {
                    new GradingCalculator.PadSpec
                    {
                        Name = "A_Fill",
                        ProposedElevationM = 101.0,
                        BoundaryDu = new (double X, double Y)[] { (10.0, 10.0), (30.0, 10.0), (30.0, 30.0), (10.0, 30.0) }
                    },
                    new GradingCalculator.PadSpec
                    {
                        Name = "B_Mixed",
                        ProposedElevationM = 101.5,
                        BoundaryDu = new (double X, double Y)[] { (40.0, 20.0), (80.0, 20.0), (80.0, 50.0), (40.0, 50.0) }
                    },
                    new GradingCalculator.PadSpec
                    {
                        Name = "C_Mixed",
                        ProposedElevationM = 102.5,
                        BoundaryDu = new (double X, double Y)[] { (50.0, 70.0), (90.0, 70.0), (90.0, 95.0), (50.0, 95.0) }
                    },
                    new GradingCalculator.PadSpec
                    {
                        Name = "D_Tri",
                        ProposedElevationM = 100.5,
                        BoundaryDu = new (double X, double Y)[] { (5.0, 60.0), (15.0, 60.0), (10.0, 75.0) }
                    }
                };

                // With metersPerUnit 1.0 and cellSizeDu 1.0, each sample covers 1 m^2, so a cell
                // adds exactly |terrain - proposed| cubic meters to cut or fill.
                GradingCalculator.MultiPadCutFillReport report = GradingCalculator.ComputeFlatPerPad(terrain, pads, 1.0, 1.0);

                var csv = new StringBuilder();
                csv.AppendLine("Type,Name,ProposedElevM,CellSizeDu,CutVolumeM3,FillVolumeM3,NetVolumeM3,SampleCount");
                // The invariant culture keeps '.' as the decimal separator so that locale commas
                // cannot split a number across CSV columns, and "R" writes doubles in round-trip
                // form.
                CultureInfo inv = CultureInfo.InvariantCulture;
                int padRows = 0;
                // PerPad holds one entry per input pad in input order, so the PAD rows follow the
                // list above.
                foreach ((string Name, CutFillResult Result) entry in report.PerPad)
                {
                    CutFillResult r = entry.Result;
                    csv.AppendLine(string.Join(",", new[]
                    {
                        "PAD",
                        entry.Name,
                        r.ProposedElevationM.ToString("R", inv),
                        r.CellSizeDu.ToString("R", inv),
                        r.CutVolumeM3.ToString("R", inv),
                        r.FillVolumeM3.ToString("R", inv),
                        r.NetVolumeM3.ToString("R", inv),
                        r.SampleCount.ToString(inv)
                    }));
                    padRows++;
                }
                // Elevation and cell size have no single value across pads, so the TOTAL row
                // writes NaN in those columns to keep the same column count as the header.
                csv.AppendLine(string.Join(",", new[]
                {
                    "TOTAL",
                    "*TOTAL*",
                    double.NaN.ToString("R", inv),
                    double.NaN.ToString("R", inv),
                    report.TotalCutVolumeM3.ToString("R", inv),
                    report.TotalFillVolumeM3.ToString("R", inv),
                    report.TotalNetVolumeM3.ToString("R", inv),
                    report.TotalSampleCount.ToString(inv)
                }));

                string path = Path.Combine(Path.GetTempPath(), "leafgrademultipad_demo.csv");
                // File.WriteAllText overwrites any earlier run's file at the same fixed path.
                File.WriteAllText(path, csv.ToString(), Encoding.ASCII);
                // The file length is read back after the write so the message reports the bytes
                // actually on disk.
                var info = new FileInfo(path);

                ed.WriteMessage($"\nLEAFGRADEMULTIPADDEMO -- wrote {info.Length} bytes to {path}.");
                // The pad descriptions and invariant names are fixed text, and only padRows comes
                // from the report.
                ed.WriteMessage($"\n  {padRows} pad(s) + 1 TOTAL row " +
                    "(A_Fill all-fill, B_Mixed cut+fill, C_Mixed mostly-fill, D_Tri all-cut triangle). " +
                    "Invariants: IDENTITY / SUM / ECHO / NAME / SHAPE / RANGE / CLOSED.");
                ed.WriteMessage(string.Format("\n  Totals: cut={0:F4} m^3, ", report.TotalCutVolumeM3) +
                    string.Format("fill={0:F4} m^3, ", report.TotalFillVolumeM3) +
                    string.Format("net={0:F4} m^3, ", report.TotalNetVolumeM3) +
                    string.Format("samples={0}.", report.TotalSampleCount));
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nLEAFGRADEMULTIPADDEMO error: " + ex.Message);
            }
        }
    }
}
