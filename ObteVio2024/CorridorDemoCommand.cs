/*
 * Runs TrackerRowGenerator.Generate over one fixed 15 by 100 rectangle for four corridor
 * configurations and writes one CSV line per generated row to a fixed file in the temp directory.
 * Each Mode holds the spacing values that are copied into a TrackerModuleSpec, plus a section
 * count. The section count is used only to split the generator's flat RowIndex into tracker-row
 * and section columns. Module size, pitch and the two trailing generator arguments are the same
 * for every mode, so differences between modes come only from the gaps, the overhang and the
 * section count. The output is ASCII text formatted with the invariant culture.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// Variable middle-row corridor harness command. Invokes
    /// <see cref="TrackerRowGenerator.Generate"/> across 4 modes — M1 (1-section legacy),
    /// M2 (N=2, single primary corridor), M3 (N=3, two corridors), M4 (N=3 + rail overhang)
    /// — and writes one CSV row per emitted <see cref="TrackerRow"/> to
    /// <c>%TEMP%\leafcorridor_demo.csv</c>.
    /// </summary>
    public class CorridorDemoCommand
    {
        // Per-mode config — section count (N per row) + corridor cfg orchestration
        private readonly struct Mode
        {
            public readonly string Label;
            public readonly double CorridorGapM;
            public readonly double SecondaryCorridorGapM;
            public readonly double RailOverhangM;
            /// <summary>
            /// SectionsPerRow is never passed to the generator; it only decodes RowIndex, so if it
            /// does not match how the generator numbers rows for that spec, the TrackerRowIdx and
            /// SectionIdx columns mislabel rows.
            /// </summary>
            public readonly int SectionsPerRow;

            /// <summary>
            /// Argument order is label, primary gap, secondary gap, overhang, then section count;
            /// the modes array below relies on this positional order.
            /// </summary>
            public Mode(string label, double primary, double secondary, double overhang, int sectionsPerRow)
            {
                Label = label;
                CorridorGapM = primary;
                SecondaryCorridorGapM = secondary;
                RailOverhangM = overhang;
                SectionsPerRow = sectionsPerRow;
            }
        }

        [CommandMethod("LEAFCORRIDORDEMO")]
        public void LeafCorridorDemoCommand()
        {
            // MdiActiveDocument is dereferenced outside the try block, so this line must succeed
            // before anything else runs; the catch below also assumes ed is non-null.
            Autodesk.AutoCAD.EditorInput.Editor ed =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;
            try
            {
                // The four corners are listed in order around the rectangle, and the same polygon
                // is reused unchanged for every mode.
                var row = new List<(double X, double Y)>
                {
                    (0.0,  0.0),
                    (15.0, 0.0),
                    (15.0, 100.0),
                    (0.0,  100.0)
                };
                const double row_pitch = 5.0;

                var modes = new[]
                {
                    new Mode("M1", 0.0, 0.0, 0.0, 1),  // 1-section legacy
                    new Mode("M2", 1.0, 0.0, 0.0, 2),  // N=2, single primary corridor
                    new Mode("M3", 1.0, 0.5, 0.0, 3),  // N=3, two corridors, equal slots
                    new Mode("M4", 1.0, 0.5, 0.1, 3)   // N=3 + rail overhang
                };

                var sb = new StringBuilder();
                // The header's column order must match the element order of the string.Join array
                // below, because nothing ties the two together.
                sb.AppendLine("Mode,TrackerRowIdx,SectionIdx,GeneratedRowIndex,ModuleSlots,AlongAxisM,GapM,"
                              + "CorridorGapM,SecondaryCorridorGapM,RailOverhangM,LengthMeters,PhysicalLengthMeters,"
                              + "AxisStartX,AxisStartY,AxisEndX,AxisEndY");

                int recordCount = 0;
                foreach (var mode in modes)
                {
                    // A fresh spec is built per mode. The first four properties are constants, and
                    // only the corridor gaps and the overhang come from the mode.
                    var spec = new TrackerModuleSpec
                    {
                        AlongAxisM = 1.0,
                        CrossAxisM = 2.0,
                        GapM = 0.02,
                        PmaxW = 600.0,
                        CorridorGapM = mode.CorridorGapM,
                        SecondaryCorridorGapM = mode.SecondaryCorridorGapM,
                        RailOverhangM = mode.RailOverhangM
                    };

                    // Emit for tracker rows TR-1 / TR-2 / TR-3 (rows 0-2, 3-5, 6-8 for N=3;
                    // rows 0-1, 2-3, 4-5 for N=2; 0/1/2 for N=1).
                    foreach (var gen in TrackerRowGenerator.Generate(row, row_pitch, spec, 1.0, 0.0))
                    {
                        // Example: with SectionsPerRow = 3, RowIndex 7 gives tracker row 7 / 3 = 2
                        // and section 7 % 3 = 1; with SectionsPerRow = 1, each row is its own
                        // tracker row and the section is always 0.
                        int trackerRowIdx = gen.RowIndex / mode.SectionsPerRow;
                        int sectionIdx = gen.RowIndex % mode.SectionsPerRow;
                        // Fields are joined without quoting, which keeps columns aligned only
                        // because every value is a number or a comma-free label. The "R"
                        // round-trip format keeps full double precision. RailOverhangM is read
                        // from the generated row, while the corridor gaps are read from the spec.
                        sb.AppendLine(string.Join(",", new[]
                        {
                            mode.Label,
                            trackerRowIdx.ToString(CultureInfo.InvariantCulture),
                            sectionIdx.ToString(CultureInfo.InvariantCulture),
                            gen.RowIndex.ToString(CultureInfo.InvariantCulture),
                            gen.ModuleSlots.ToString(CultureInfo.InvariantCulture),
                            spec.AlongAxisM.ToString("R", CultureInfo.InvariantCulture),
                            spec.GapM.ToString("R", CultureInfo.InvariantCulture),
                            spec.CorridorGapM.ToString("R", CultureInfo.InvariantCulture),
                            spec.SecondaryCorridorGapM.ToString("R", CultureInfo.InvariantCulture),
                            gen.RailOverhangM.ToString("R", CultureInfo.InvariantCulture),
                            gen.LengthMeters.ToString("R", CultureInfo.InvariantCulture),
                            gen.PhysicalLengthMeters.ToString("R", CultureInfo.InvariantCulture),
                            gen.AxisStart.Item1.ToString("R", CultureInfo.InvariantCulture),
                            gen.AxisStart.Item2.ToString("R", CultureInfo.InvariantCulture),
                            gen.AxisEnd.Item1.ToString("R", CultureInfo.InvariantCulture),
                            gen.AxisEnd.Item2.ToString("R", CultureInfo.InvariantCulture)
                        }));
                        // recordCount counts the rows actually emitted, so the summary reflects
                        // what Generate returned rather than an expected total.
                        recordCount++;
                    }
                }

                // The file name is fixed, so each run overwrites the last CSV; the temp directory
                // comes from Path.GetTempPath rather than the TEMP variable.
                string path = Path.Combine(Path.GetTempPath(), "leafcorridor_demo.csv");
                // The encoding is ASCII, so the file has no byte-order mark and its byte length
                // equals its character count.
                File.WriteAllText(path, sb.ToString(), Encoding.ASCII);

                // The length is read back from disk after writing, so the reported byte count is
                // the actual file size.
                var fi = new FileInfo(path);
                ed.WriteMessage($"\nLEAFCORRIDORDEMO -- wrote {fi.Length} bytes " + $"to {path}.");
                ed.WriteMessage($"\n  {recordCount} records across {modes.Length} " +
                    "modes (M1=1-section, M2=2-section, M3=3-section, M4=3-section+overhang) x 3 tracker rows.");
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\nLEAFCORRIDORDEMO error: " + ex.Message);
            }
        }
    }
}
