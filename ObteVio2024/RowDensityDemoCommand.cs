/*
 * Adds the LEAFROWDENSITYDEMO command. It builds eleven fixed sets of integer pairs, passes each
 * to ColumnCarvingStrategy.CalculateRowDensity, and writes every result with its name and cells as
 * indented JSON to leafrowdensity_probes.json in the TEMP folder. MakeRegion turns the pairs into
 * a HashSet, and AddProbe calls the strategy and appends a record to the shared probes list, so
 * the list follows call order. A summary line and a list of expected values are printed when an
 * editor is available.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Leaf.Branch.Utilities;

namespace ObteVio
{
    // Writes ColumnCarvingStrategy.CalculateRowDensity results for a fixed set of synthetic
    // regions to a JSON file in TEMP. Each region cell is written as [Item1, Item2].
    public class RowDensityDemoCommand
    {
        [CommandMethod("LEAFROWDENSITYDEMO")]
        public void LeafRowDensityDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document, ed stays null. The JSON file is still written, but nothing
            // is shown, not even an error.
            Editor ed = doc != null ? doc.Editor : null;
            try
            {
                var probes = new List<object>();
                // MakeRegion with no arguments gives an empty set.
                AddProbe(probes, "empty", MakeRegion());
                AddProbe(probes, "single_panel", MakeRegion(Tuple.Create(0, 0)));
                AddProbe(probes, "single_row_3", MakeRegion(Tuple.Create(0, 0), Tuple.Create(0, 1), Tuple.Create(0, 2)));
                AddProbe(probes, "single_col_3", MakeRegion(Tuple.Create(0, 0), Tuple.Create(1, 0), Tuple.Create(2, 0)));
                AddProbe(probes, "full_3x3", MakeRegion(
                    Tuple.Create(0, 0), Tuple.Create(0, 1), Tuple.Create(0, 2),
                    Tuple.Create(1, 0), Tuple.Create(1, 1), Tuple.Create(1, 2),
                    Tuple.Create(2, 0), Tuple.Create(2, 1), Tuple.Create(2, 2)));
                AddProbe(probes, "sparse_dense", MakeRegion(Tuple.Create(0, 0), Tuple.Create(2, 2)));
                AddProbe(probes, "weighted_mix", MakeRegion(Tuple.Create(0, 0), Tuple.Create(0, 1), Tuple.Create(0, 2), Tuple.Create(1, 0)));
                AddProbe(probes, "gap_in_rows", MakeRegion(Tuple.Create(0, 0), Tuple.Create(5, 0)));
                AddProbe(probes, "cluster_3x4", MakeRegion(
                    Tuple.Create(0, 0), Tuple.Create(0, 1), Tuple.Create(0, 2), Tuple.Create(0, 3),
                    Tuple.Create(1, 0), Tuple.Create(1, 1), Tuple.Create(1, 2), Tuple.Create(1, 3),
                    Tuple.Create(2, 0), Tuple.Create(2, 1), Tuple.Create(2, 2), Tuple.Create(2, 3)));
                AddProbe(probes, "single_row_wide_10", MakeRegion(
                    Tuple.Create(2, 0), Tuple.Create(2, 1), Tuple.Create(2, 2), Tuple.Create(2, 3), Tuple.Create(2, 4),
                    Tuple.Create(2, 5), Tuple.Create(2, 6), Tuple.Create(2, 7), Tuple.Create(2, 8), Tuple.Create(2, 9)));
                AddProbe(probes, "two_dense_rows_5", MakeRegion(
                    Tuple.Create(0, 0), Tuple.Create(0, 1), Tuple.Create(0, 2), Tuple.Create(0, 3), Tuple.Create(0, 4),
                    Tuple.Create(1, 0), Tuple.Create(1, 1), Tuple.Create(1, 2), Tuple.Create(1, 3), Tuple.Create(1, 4)));

                string json    = Newtonsoft.Json.JsonConvert.SerializeObject(probes, Newtonsoft.Json.Formatting.Indented);
                // If TEMP is unset, GetEnvironmentVariable returns null, Path.Combine throws, and
                // the catch below reports the error.
                string outPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "leafrowdensity_probes.json");
                // WriteAllText replaces any file left by an earlier run.
                File.WriteAllText(outPath, json);

                if (ed != null)
                {
                    ed.WriteMessage(
                        "\nLEAFROWDENSITYDEMO: emitted " + probes.Count.ToString() +
                        " ColumnCarvingStrategy.CalculateRowDensity probes to " + outPath);
                    ed.WriteMessage(
                        "\n  Invariants: I1 numeric / I2 empty=0 / I3 single=1 / I4 row_3=3 / I5 col_3=1 / I6 full_3x3=3 / I7 sparse_dense=1 / I8 weighted=2 / I9 gap_in_rows=1 / I10 cluster_3x4=4 / I11 wide_10=10 / I12 nonneg / I13 simplification law (len/distinct_rows) / I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                if (ed != null)
                    ed.WriteMessage("\nLEAFROWDENSITYDEMO error: " + ex.Message);
            }
        }

        /// <summary>
        /// Tuple compares by value, so a repeated pair is kept only once.
        /// </summary>
        private static HashSet<Tuple<int, int>> MakeRegion(params Tuple<int, int>[] panels)
        {
            var r = new HashSet<Tuple<int, int>>();
            foreach (var p in panels) r.Add(p);
            return r;
        }

        private static void AddProbe(List<object> probes, string name, HashSet<Tuple<int, int>> region)
        {
            // The result is stored as returned; nothing here checks it against the printed
            // expectations.
            double d = ColumnCarvingStrategy.CalculateRowDensity(region);

            var regionCells = new List<int[]>();
            // Cells are written as two-element arrays in the set's enumeration order, which need
            // not match the order passed to MakeRegion.
            foreach (var p in region)
                regionCells.Add(new[] { p.Item1, p.Item2 });

            // Id and Name both carry the probe name.
            probes.Add(new { Id = name, Name = name, Region = regionCells, Result = d });
        }
    }
}
