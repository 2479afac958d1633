/*
 * Writes a CSV comparing generated rows for four rail-overhang values on one fixed 15 × 20 m
 * rectangle, so the effect of RailOverhangM on logical and physical row length can be checked.
 * Each overhang gets a fresh module and its own TrackerRowGenerator.Generate call, and each
 * returned row becomes one CSV line. Nothing is drawn and the database is not touched.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

using System.Globalization;
using System.IO;

namespace ObteVio
{
    /// <summary>
    /// LEAFTRACKEROVERHANGDEMO -- generates a verifiable output showing the
    /// rail-overhang effect across a representative set of overhang values.
    ///
    /// <para>Configuration:</para>
    /// <list type="bullet">
    /// <item><description>Boundary: 15 m × 20 m (axis-aligned, no internal exclusions)</description></item>
    /// <item><description>Module: 1.0 m along × 2.0 m cross, 0.02 m gap, 600 W</description></item>
    /// <item><description>axisAzimuthDeg = 0 (N–S); metersPerUnit = 1.0</description></item>
    /// <item><description>overhang ∈ {0, 0.05, 0.10, 0.20} m, producing 4 separate row sets at pitch_meters = 5 m</description></item>
    /// </list>
    ///
    /// <para>Output: a small CSV at %TEMP%/leaftrackeroverhang_demo.csv with columns
    /// RowIndex, OverhangM, ModuleSlots, AlongAxisM, GapM, LengthMeters, RailOverhangM,
    /// PhysicalLengthMeters, AxisStartX, AxisStartY, AxisEndX, AxisEndY, EuclideanLengthM.
    /// Any error is written to the AutoCAD command line.</para>
    /// </summary>
    public class TrackerOverhangDemoCommand
    {
        [CommandMethod("LEAFTRACKEROVERHANGDEMO")]
        public void LeafTrackerOverhangDemoCommand()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            try
            {
                // Boundary: 15 m × 20 m, axis-aligned.
                var boundary = new List<(double x, double y)>
                {
                    (0.0, 0.0), (15.0, 0.0), (15.0, 20.0), (0.0, 20.0),
                };

                // Each value produces a separate row set; with 0.10 m, PhysicalLengthMeters is
                // LengthMeters + 0.20 m because TrackerRow adds the overhang at both ends.
                var overhangs = new[] { 0.0, 0.05, 0.10, 0.20 };

                var sb = new StringBuilder();
                sb.AppendLine("RowIndex,OverhangM,ModuleSlots,AlongAxisM,GapM,LengthMeters,RailOverhangM,PhysicalLengthMeters,AxisStartX,AxisStartY,AxisEndX,AxisEndY,EuclideanLengthM");

                int totalRows = 0;
                foreach (var overhang in overhangs)
                {
                    // Only RailOverhangM changes between runs; structural gaps keep their default
                    // of zero.
                    var module = new TrackerModuleSpec
                    {
                        AlongAxisM   = 1.0,
                        CrossAxisM   = 2.0,
                        GapM         = 0.02,
                        PmaxW        = 600.0,
                        RailOverhangM = overhang,
                    };

                    var rows = TrackerRowGenerator.Generate(
                        boundary, pitchM: 5.0,
                        module: module, metersPerUnit: 1.0,
                        azimuthDeg: 0.0, terrain: null);

                    foreach (var r in rows)
                    {
                        // Straight-line distance between the axis endpoints, in metres because
                        // metersPerUnit is 1.0; endpoints (2, 1) and (2, 11) would give 10.0.
                        // AxisStart and AxisEnd mark the extent before overhang, so this is the
                        // value to set beside LengthMeters.
                        double dx = r.AxisEnd.X - r.AxisStart.X;
                        double dy = r.AxisEnd.Y - r.AxisStart.Y;
                        double euclid = Math.Sqrt(dx * dx + dy * dy);
                        // The overhang is written twice, as the requested value and as the row's
                        // RailOverhangM, so any difference between them shows in the file.
                        string line = string.Join(",",
                            r.RowIndex.ToString(CultureInfo.InvariantCulture),
                            overhang.ToString("R", CultureInfo.InvariantCulture),
                            r.ModuleSlots.ToString(CultureInfo.InvariantCulture),
                            module.AlongAxisM.ToString("R", CultureInfo.InvariantCulture),
                            module.GapM.ToString("R", CultureInfo.InvariantCulture),
                            r.LengthMeters.ToString("R", CultureInfo.InvariantCulture),
                            r.RailOverhangM.ToString("R", CultureInfo.InvariantCulture),
                            r.PhysicalLengthMeters.ToString("R", CultureInfo.InvariantCulture),
                            r.AxisStart.X.ToString("R", CultureInfo.InvariantCulture),
                            r.AxisStart.Y.ToString("R", CultureInfo.InvariantCulture),
                            r.AxisEnd.X.ToString("R", CultureInfo.InvariantCulture),
                            r.AxisEnd.Y.ToString("R", CultureInfo.InvariantCulture),
                            euclid.ToString("R", CultureInfo.InvariantCulture));
                        sb.AppendLine(line);
                        totalRows++;
                    }
                }

                string path = Path.Combine(Path.GetTempPath(), "leaftrackeroverhang_demo.csv");
                // Overwrites the previous demo file; all text is ASCII digits, signs, points and
                // header letters.
                File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
                var fi = new FileInfo(path);
                ed.WriteMessage(
                    $"\nLEAFTRACKEROVERHANGDEMO -- wrote {fi.Length} bytes " +
                    "to " + path + ".");
                ed.WriteMessage($"\n  {totalRows} row records across {overhangs.Length} " +
                                "overhang values.");
            }
            catch (Exception ex)
            {
                // The CSV is written only after all runs succeed, so a failure leaves no new file.
                ed.WriteMessage($"\nLEAFTRACKEROVERHANGDEMO error: {ex.Message}");
            }
        }
    }
}
