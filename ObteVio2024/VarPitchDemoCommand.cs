using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ObteVio
{
    /// <summary>
    /// Diagnostic command: invokes <see cref="TrackerRowGenerator.Generate"/>
    /// against a fixed module spec and a small set of flat, sloped and
    /// missing terrain fixtures, and serializes the resulting
    /// <see cref="TrackerRow"/>s to CSV.
    ///
    /// Use:
    ///     1. Type LEAFVARPITCHDEMO at the AutoCAD command line.
    ///     2. The driver writes a CSV to
    ///        <c>%TEMP%\leafvarpitch_demo.csv</c> and echoes the absolute path
    ///        on the command line.
    /// </summary>
    public class VarPitchDemoCommand
    {
        private readonly struct VarPitchFixture
        {
            public readonly string Label;
            public readonly TerrainSlopeQuery Terrain;

            public VarPitchFixture(string label, TerrainSlopeQuery terrain)
            {
                Label = label;
                Terrain = terrain;
            }
        }

        [CommandMethod("LEAFVARPITCHDEMO")]
        public void LeafVarPitchDemoCommand()
        {
            // Unlike the other diagnostic commands, this assumes an active document; without one
            // the exception is thrown before the try block.
            Editor ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            try
            {
                // Module + lane spec: pitch = 2.1 + 1 + 0.02 + 0 = 3.12 m.
                // Custom 4-corner rectangle: 100 m x 100 m.
                var verts = new[]
                {
                    (0.0, 0.0),
                    (100.0, 0.0),
                    (100.0, 100.0),
                    (0.0, 100.0),
                };

                // Each fixture is run with the same 100 by 100 rectangle, available length and
                // module spec, so only the terrain differs between rows of the CSV.
                double avail = 5.0;             // 5 m along-axis usable length
                double mpu = 1.0;                // metres already

                // Two-by-two grid whose columns hold the left and right elevations, so terrain
                // slopes only along X. The X range 0..100 spans the rectangle.
                TerrainSlopeQuery Grid(double elevLeft, double elevRight) =>
                    new TerrainSlopeQuery(
                        new[] { elevLeft, elevRight, elevLeft, elevRight },
                        rows: 2, cols: 2,
                        drawingXMin: 0.0, drawingXMax: 100.0,
                        metersPerUnit: mpu);

                double detectE = 0.0;
                var spec = new TrackerModuleSpec
                {
                    CrossAxisM = 2.1,
                    AlongAxisM = 1.0,
                    GapM = 0.02,
                    RailOverhangM = 0.0
                };

                // Height differences across the 100 m grid for 30 and 89 degree slopes.
                double slopeE = 100.0 * Math.Tan(30.0 * Math.PI / 180.0);
                double slopeS = 100.0 * Math.Tan(89.0 * Math.PI / 180.0);

                var fixtures = new List<VarPitchFixture>
                {
                    new VarPitchFixture("F1_FLAT",    Grid(0.0,    0.0)),
                    new VarPitchFixture("F2_SLOPE_E", Grid(0.0,    slopeE)),
                    new VarPitchFixture("F3_SLOPE_W", Grid(slopeE, 0.0)),
                    new VarPitchFixture("F4_STEEP",   Grid(0.0,    slopeS)),
                    // F5 runs the generator without terrain.
                    new VarPitchFixture("F5_NULLTERR", null),
                };

                var sb = new StringBuilder();
                sb.AppendLine("Fixture,RowIndex,AxisStartX,AxisStartY,AxisEndX,AxisEndY,ModuleSlots,LengthM");
                var inv = CultureInfo.InvariantCulture;
                int totalRows = 0;
                // Counts are kept per fixture so a fixture yielding no rows still shows in the
                // summary with zero.
                var perFixtureCounts = new (string Label, int Rows)[fixtures.Count];
                for (int fi = 0; fi < fixtures.Count; fi++)
                {
                    var fxt = fixtures[fi];
                    var rows = TrackerRowGenerator.Generate(
                        verts, avail, spec, mpu, detectE, fxt.Terrain);
                    foreach (var r in rows)
                    {
                        // Numbers use the round-trip "R" format and invariant culture so the CSV
                        // can be parsed back to the exact doubles regardless of locale.
                        sb.AppendLine(string.Join(",",
                            fxt.Label,
                            r.RowIndex.ToString(inv),
                            r.AxisStart.Item1.ToString("R", inv),
                            r.AxisStart.Item2.ToString("R", inv),
                            r.AxisEnd.Item1.ToString("R", inv),
                            r.AxisEnd.Item2.ToString("R", inv),
                            r.ModuleSlots.ToString(inv),
                            r.LengthMeters.ToString("R", inv)));
                        totalRows++;
                    }
                    perFixtureCounts[fi] = (fxt.Label, rows.Count);
                }

                var outPath = Path.Combine(Path.GetTempPath(), "leafvarpitch_demo.csv");
                // ASCII is enough as every field is a label or an invariant-culture number.
                File.WriteAllText(outPath, sb.ToString(), Encoding.ASCII);
                // The written size is read back from disk so the message reports the bytes
                // actually on file.
                var outFileInfo = new FileInfo(outPath);
                ed.WriteMessage($"\nLEAFVARPITCHDEMO -- wrote {outFileInfo.Length} bytes " +
                                $"to {outPath} ({totalRows} rows across " +
                                $"{fixtures.Count} fixtures).");
                foreach (var (label, n) in perFixtureCounts)
                    ed.WriteMessage($"\n  [{label}] {n} rows");
                ed.WriteMessage(
                    "\n  Invariants: FLAT_PARITY / SIGN_INVARIANCE / " +
                    "COS_COMPRESSION / SAFETY_FLOOR / DENSITY / MONO_X / " +
                    "BOUNDS / FIRST_ROW_OFFSET / XI_SEQUENCE_MATCH.");
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\nLEAFVARPITCHDEMO error: {ex.Message}");
            }
        }
    }
}
