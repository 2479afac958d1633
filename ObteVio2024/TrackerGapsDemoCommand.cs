/*
 * Writes a CSV for checking the structural-gap settings of TrackerModuleSpec against generated
 * rows. For each of two rectangular boundaries and each of five gap configurations it builds a
 * module, calls TrackerRowGenerator.Generate with fixed pitch, scale and azimuth, and writes one
 * line per returned row. Nothing is drawn and the drawing database is not touched; the only
 * outputs are the temp-file CSV and two command-line messages. Boundary and Config are small
 * immutable value holders that drive the two nested loops.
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
    /// LEAFTRACKERGAPSDEMO -- generates a verifiable output showing the
    /// structural-gap composition across a small set of boundary shapes
    /// and gap configurations.
    ///
    /// <para>Boundaries (all at metersPerUnit = 1.0, axisAzimuth = 0 deg, pitch = 5 m):</para>
    /// <list type="bullet">
    /// <item><description>A: 15m x 41m — designed for 40 module slots @ 1m + 20mm gap</description></item>
    /// <item><description>B: 15m x 10.5m — designed for 10 module slots @ 1m + 20mm gap</description></item>
    /// </list>
    /// <para>Configurations:</para>
    /// <list type="bullet">
    /// <item><description>C1: no structural gap (baseline, N = 0)</description></item>
    /// <item><description>C2: every 10 modules, 0.020 m gap</description></item>
    /// <item><description>C3: every 10 modules, 0.000 m gap (no-op at the layout level)</description></item>
    /// <item><description>C4: every 5 modules, 0.020 m gap</description></item>
    /// <item><description>C5: every 7 modules, 0.020 m gap (indivisible case: row slots not divisible by N)</description></item>
    /// </list>
    /// <para>Output: temp-path CSV at %TEMP%/leaftrackergaps_demo.csv with columns
    /// BoundaryLabel, ConfigLabel, RowIndex, ModuleSlots, AlongAxisM, GapM,
    /// StructuralGapEveryNModules, StructuralGapM, LengthMeters,
    /// AxisStartX, AxisStartY, AxisEndX, AxisEndY.</para>
    /// </summary>
    public class TrackerGapsDemoCommand
    {
        private readonly struct Boundary
        {
            public readonly string Label;
            /// <summary>
            /// Height of the 15 m wide test rectangle, in metres because metersPerUnit is 1.0.
            /// </summary>
            public readonly double YMax;
            public readonly int ExpectedSlots;
            public Boundary(string label, double yMax, int expectedSlots)
            {
                Label = label;
                YMax = yMax;
                ExpectedSlots = expectedSlots;
            }
        }

        private readonly struct Config
        {
            public readonly string Label;
            /// <summary>
            /// Copied into StructuralGapEveryNModules; 0 makes CountInteriorStructuralGaps return
            /// no gaps.
            /// </summary>
            public readonly int EveryN;
            /// <summary>
            /// Copied into StructuralGapM; C3 pairs a gap count with 0.0 m, so its interior gaps
            /// add no length.
            /// </summary>
            public readonly double GapM;
            public Config(string label, int everyN, double gapM)
            {
                Label = label;
                EveryN = everyN;
                GapM = gapM;
            }
        }

        [CommandMethod("LEAFTRACKERGAPSDEMO")]
        public void LeafTrackerGapsDemoCommand()
        {
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            try
            {
                var boundaries = new[]
                {
                    new Boundary("A", 41.0, 40),
                    new Boundary("B", 10.5, 10),
                };
                // For a 40-slot row RowLengthWithStructuralGapsMeters gives 40 × 1.02 = 40.8 m
                // under C1; C2 adds 3 gaps (4 full groups, none after the last) for 40.86 m; C4
                // adds 7 for 40.94 m; C5 adds 5 (5 groups plus a remainder) for 40.9 m. For 10
                // slots C2 adds none and C4 and C5 one each.
                var configs = new[]
                {
                    new Config("C1", 0,  0.02),
                    new Config("C2", 10, 0.02),
                    new Config("C3", 10, 0.00),
                    new Config("C4",  5, 0.02),
                    new Config("C5",  7, 0.02),
                };

                var sb = new StringBuilder();
                sb.AppendLine("BoundaryLabel,ConfigLabel,RowIndex,ModuleSlots,AlongAxisM,GapM,StructuralGapEveryNModules,StructuralGapM,LengthMeters,AxisStartX,AxisStartY,AxisEndX,AxisEndY");

                // Counts rows across all ten boundary–configuration runs.
                int totalRows = 0;
                foreach (var b in boundaries)
                {
                    // Counter-clockwise rectangle from the origin, in metres because metersPerUnit
                    // is 1.0.
                    var boundary = new List<(double x, double y)>
                    {
                        (0.0, 0.0), (15.0, 0.0), (15.0, b.YMax), (0.0, b.YMax),
                    };
                    foreach (var cfg in configs)
                    {
                        // A fresh module per run keeps one configuration's gap settings out of the
                        // next; with RailOverhangM 0, PhysicalLengthMeters equals LengthMeters.
                        var module = new TrackerModuleSpec
                        {
                            AlongAxisM   = 1.0,
                            CrossAxisM   = 2.0,
                            GapM         = 0.02,
                            PmaxW        = 600.0,
                            RailOverhangM = 0.0,
                            StructuralGapEveryNModules = cfg.EveryN,
                            StructuralGapM = cfg.GapM,
                        };
                        // Terrain is null, so no slope query is passed to the generator.
                        var rows = TrackerRowGenerator.Generate(
                            boundary, pitchM: 5.0,
                            module: module, metersPerUnit: 1.0,
                            azimuthDeg: 0.0, terrain: null);
                        foreach (var r in rows)
                        {
                            // Invariant culture and the round-trip "R" format keep '.' as the
                            // decimal point and full precision, so commas only ever separate
                            // fields.
                            sb.AppendLine(string.Join(",",
                                b.Label,
                                cfg.Label,
                                r.RowIndex.ToString(CultureInfo.InvariantCulture),
                                r.ModuleSlots.ToString(CultureInfo.InvariantCulture),
                                module.AlongAxisM.ToString("R", CultureInfo.InvariantCulture),
                                module.GapM.ToString("R", CultureInfo.InvariantCulture),
                                module.StructuralGapEveryNModules.ToString(CultureInfo.InvariantCulture),
                                module.StructuralGapM.ToString("R", CultureInfo.InvariantCulture),
                                r.LengthMeters.ToString("R", CultureInfo.InvariantCulture),
                                r.AxisStart.X.ToString("R", CultureInfo.InvariantCulture),
                                r.AxisStart.Y.ToString("R", CultureInfo.InvariantCulture),
                                r.AxisEnd.X.ToString("R", CultureInfo.InvariantCulture),
                                r.AxisEnd.Y.ToString("R", CultureInfo.InvariantCulture)));
                            totalRows++;
                        }
                    }
                }

                string path = Path.Combine(Path.GetTempPath(), "leaftrackergaps_demo.csv");
                // Overwrites any earlier file at this path; ASCII suffices because every written
                // character is a label letter, digit, sign or point.
                File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
                // FileInfo reads back the size on disk for the message.
                var fi = new FileInfo(path);
                ed.WriteMessage(
                    $"\nLEAFTRACKERGAPSDEMO -- wrote {fi.Length} bytes " +
                    "to " + path + ".");
                // The "3 tracker rows" wording is fixed text; totalRows is the number actually
                // written.
                ed.WriteMessage(
                    $"\n  {totalRows} row records across " +
                    $"{boundaries.Length} boundaries x " +
                    $"{configs.Length} configs x 3 tracker rows.");
            }
            catch (Exception ex)
            {
                // The file is written only after every run is built, so a generation error writes
                // nothing new.
                ed.WriteMessage($"\nLEAFTRACKERGAPSDEMO error: {ex.Message}");
            }
        }
    }
}
