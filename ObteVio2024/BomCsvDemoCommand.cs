/*
 * Builds three synthetic fixtures, turns each one into TrackerRow objects and a module spec, and
 * runs TrackerBomCalculator.Compute. Each result's ToCsv text is written to its own file in the
 * temp folder. Every row lies on the Y axis from the origin with a length equal to its axis
 * length, so only slot count, length, overhang, Pmax and pile spacing vary. The F3 fixture has no
 * rows at all, which runs Compute and ToCsv on an empty list. Files are written as UTF-8 without a
 * byte-order mark, and the command reports how many files and bytes it wrote.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// Debug-only command that exercises <see cref="TrackerBomResult.ToCsv"/>
    /// and writes one CSV per fixture to the temp folder.
    /// </summary>
    /// <remarks>
    /// NOT PUBLIC — intentionally undocumented.
    /// </remarks>
    public class BomCsvDemoCommand
    {
        [CommandMethod("LEAFBOMCSVDEMO")]
        public void LeafBomCsvDemoCommand()
        {
            // The editor is taken from the active document without a null check, outside the try
            // block.
            var ed = Application.DocumentManager.MdiActiveDocument.Editor;

            try
            {
                // ── Fixture roster ──────────────────────────────────────────
                // F1: three rows with a module Pmax; F2: one minimal row with
                // no Pmax; F3: no rows.
                var fixtures = new List<BomCsvFixture>
                {
                    new BomCsvFixture(
                        id: "F1",
                        rows: new[] {
                            (tables: 10, axisLen: 20.0, overhang: 0.1),
                            (tables: 10, axisLen: 21.5, overhang: 0.1),
                            (tables: 10, axisLen: 30.0, overhang: 0.0)
                        },
                        pmaxW: 600.0,
                        pileSpacingM: 5.0),
                    new BomCsvFixture(
                        id: "F2",
                        rows: new[] { (tables: 5, axisLen: 10.0, overhang: 0.0) },
                        pmaxW: 0.0,
                        pileSpacingM: 5.0),
                    new BomCsvFixture(
                        id: "F3",
                        rows: new (int tables, double axisLen, double overhang)[0],
                        pmaxW: 0.0,
                        pileSpacingM: 5.0)
                };

                // These totals accumulate across all fixtures for the closing summary message.
                int filesWritten = 0;
                long totalBytes = 0L;

                foreach (var f in fixtures)
                {
                    // One TrackerRow per roster entry along the Y axis.
                    var rows = new List<TrackerRow>();
                    // For F3 the loop body never runs, so Compute receives an empty list.
                    foreach (var t in f.Rows)
                    {
                        // Every row starts at (0, 0) and has RowIndex 0, so rows within a fixture
                        // differ only in length, slots and overhang.
                        rows.Add(new TrackerRow
                        {
                            AxisStart = (0, 0),
                            AxisEnd = (0, t.axisLen),
                            ModuleSlots = t.tables,
                            LengthMeters = t.axisLen,
                            RailOverhangM = t.overhang,
                            RowIndex = 0
                        });
                    }

                    // The module dimensions are fixed for all fixtures; only PmaxW comes from the
                    // fixture, and it is 0 in F2 and F3.
                    var module = new TrackerModuleSpec
                    {
                        CrossAxisM = 2.1,
                        AlongAxisM = 1.0,
                        PmaxW = f.PmaxW,
                    };

                    var bom = TrackerBomCalculator.Compute(rows, module, f.PileSpacingM);
                    string csv = bom.ToCsv();

                    // The file name uses the lower-cased Id, so F1 becomes leafbomcsv_demo_f1.csv;
                    // earlier files with the same name are overwritten.
                    string outPath = Path.Combine(
                        Path.GetTempPath(), "leafbomcsv_demo_" + f.Id.ToLowerInvariant() + ".csv");
                    // new UTF8Encoding(false) leaves out the byte-order mark, unlike the
                    // Encoding.UTF8 that LEAFBOM uses, so the bytes are exactly the CSV text.
                    File.WriteAllText(outPath, csv, new UTF8Encoding(false));

                    // FileInfo is created after the write, so Length is the size on disk,
                    // including the encoded bytes.
                    var fi = new FileInfo(outPath);
                    totalBytes += fi.Length;
                    filesWritten++;

                    ed.WriteMessage(
                        "\nLEAFBOMCSVDEMO [" + f.Id + "] -- wrote " +
                        $"{fi.Length} bytes to {outPath} " +
                        $"({bom.Lines.Count} lines, " +
                        $"modules={bom.TotalModules}, " +
                        $"piles={bom.TotalPiles}).");
                }

                // filesWritten equals the fixture count only when no iteration throws; an
                // exception skips straight to the catch.
                ed.WriteMessage($"\nLEAFBOMCSVDEMO -- emitted {filesWritten} fixture CSVs, " +
                                $"{totalBytes} bytes total.");
                ed.WriteMessage("\n  Invariants: BYTE_EQUAL / CSV_HEADER / LINE_ORDER / TUBE_GATE / DC_GATE / EA_FORMAT / M_FORMAT / KWP_FORMAT / PILE_FORMULA / TUBE_TOTAL / TUBE_SECTION_CT / MODULE_DIM_DESC.");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nLEAFBOMCSVDEMO error: " + ex.Message);
            }
        }

        /// <summary>
        /// Fixture carrier: identifier, row tuples (module slots, axis length,
        /// rail overhang), module Pmax and pile spacing.
        /// </summary>
        private readonly struct BomCsvFixture
        {
            /// <summary>
            /// Rows holds (tables, axisLen, overhang) tuples; tables becomes ModuleSlots and
            /// axisLen sets both AxisEnd.y and LengthMeters.
            /// </summary>
            public readonly string Id;
            public readonly (int tables, double axisLen, double overhang)[] Rows;
            public readonly double PmaxW;
            public readonly double PileSpacingM;

            public BomCsvFixture(string id, (int tables, double axisLen, double overhang)[] rows, double pmaxW, double pileSpacingM)
            {
                Id = id;
                Rows = rows;
                PmaxW = pmaxW;
                PileSpacingM = pileSpacingM;
            }
        }
    }
}
