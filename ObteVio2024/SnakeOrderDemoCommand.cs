/*
 * Runs PanelGroupTradeCalculator.SnakeOrder over eleven fixed panel lists and writes, for each
 * call, the input, the output and whether the two are the same reference to a JSON file in the
 * TEMP folder. The command method builds the probes in order, each through AddProbe. AddProbe
 * calls SnakeOrder once and flattens its input and output with PanelsAsObjects and HandlesOf into
 * anonymous objects. All probes are serialized together only after the last one runs, so an
 * exception in any probe reaches the catch before anything is written. When an editor is present,
 * it receives either a summary or the error text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Dev-only cross-check harness for <see cref="PanelGroupTradeCalculator.SnakeOrder"/>.
    /// Emits 11 probes as JSON so an independent reimplementation can verify the
    /// output order, and records whether the returned list is the same reference
    /// as the input.
    /// </summary>
    public class SnakeOrderDemoCommand
    {
        /// <summary>
        /// CommandMethod registers LEAFSNAKEORDERDEMO as an AutoCAD command name that runs this
        /// method.
        /// </summary>
        [CommandMethod("LEAFSNAKEORDERDEMO")]
        public void LeafSnakeOrderDemoCommand()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document, ed stays null and every message below is skipped, including
            // the error report, so the JSON file is then the only output.
            Autodesk.AutoCAD.EditorInput.Editor ed = doc != null ? doc.Editor : null;

            try
            {
                // Holds one anonymous object per probe in the order AddProbe is called, and that
                // order becomes the order of the JSON array.
                var probes = new List<object>();

                // Probes 1, 2: null and empty input.
                AddProbe(probes, "null_panels", null);
                // Null and empty input are separate probes because the record tells them apart:
                // null gives input_was_null true and input_handles null, while empty gives false
                // and an empty array.
                AddProbe(probes, "empty_panels", new List<TradePanel>());

                // Probe 3: single panel.
                AddProbe(probes, "single_panel",
                    new List<TradePanel> { new TradePanel("A", 0, 0, 0, 0) });

                // Probe 4: two panels in the same row, given in descending Col order.
                AddProbe(probes, "two_same_row_sorted",
                    new List<TradePanel>
                    {
                        new TradePanel("B", 1, 0, 0, 1),
                        new TradePanel("A", 0, 0, 0, 0),
                    });

                // Probe 5: 2x2 grid.
                AddProbe(probes, "grid_2x2",
                    new List<TradePanel>
                    {
                        new TradePanel("A", 0, 0, 0, 0),
                        new TradePanel("B", 1, 0, 0, 1),
                        new TradePanel("C", 0, 1, 1, 0),
                        new TradePanel("D", 1, 1, 1, 1),
                    });

                // Probe 6: 2 rows x 3 cols.
                AddProbe(probes, "grid_2x3",
                    new List<TradePanel>
                    {
                        new TradePanel("A", 0, 0, 0, 0),
                        new TradePanel("B", 1, 0, 0, 1),
                        new TradePanel("C", 2, 0, 0, 2),
                        new TradePanel("D", 0, 1, 1, 0),
                        new TradePanel("E", 1, 1, 1, 1),
                        new TradePanel("F", 2, 1, 1, 2),
                    });

                // Probe 7: 3 rows x 2 cols.
                AddProbe(probes, "three_rows_two_cols",
                    new List<TradePanel>
                    {
                        new TradePanel("A", 0, 0, 0, 0),
                        new TradePanel("B", 1, 0, 0, 1),
                        new TradePanel("C", 0, 1, 1, 0),
                        new TradePanel("D", 1, 1, 1, 1),
                        new TradePanel("E", 0, 2, 2, 0),
                        new TradePanel("F", 1, 2, 2, 1),
                    });

                // Probe 8: rows given out of order.
                AddProbe(probes, "rows_out_of_order_input",
                    new List<TradePanel>
                    {
                        new TradePanel("E", 0, 2, 2, 0),   // Row=2, Col=0, X=0, Y=2
                        new TradePanel("F", 1, 2, 2, 1),
                        new TradePanel("A", 0, 0, 0, 0),   // Row=0, Col=0
                        new TradePanel("B", 1, 0, 0, 1),
                        new TradePanel("C", 0, 1, 1, 0),   // Row=1, Col=0
                        new TradePanel("D", 1, 1, 1, 1),
                    });

                // Probe 9: Row<0, panels distinguished by Y only.
                AddProbe(probes, "row_neg_uses_y",
                    new List<TradePanel>
                    {
                        new TradePanel("A", 0, 0,  -1, -1),
                        new TradePanel("B", 0, 10, -1, -1),
                        new TradePanel("C", 0, 20, -1, -1),
                    });

                // Probe 10: Row>=0 but Col<0, distinguished by X.
                AddProbe(probes, "col_neg_uses_x",
                    new List<TradePanel>
                    {
                        new TradePanel("A", 5, 0, 0, -1),
                        new TradePanel("B", 2, 0, 0, -1),
                        new TradePanel("C", 8, 0, 0, -1),
                    });

                // Probe 11: irregular row sizes.
                AddProbe(probes, "irregular_row_sizes",
                    new List<TradePanel>
                    {
                        new TradePanel("A", 0, 0, 0, 0),
                        new TradePanel("B", 1, 0, 0, 1),
                        new TradePanel("C", 0, 1, 1, 0),
                        new TradePanel("D", 0, 2, 2, 0),
                        new TradePanel("E", 1, 2, 2, 1),
                        new TradePanel("F", 2, 2, 2, 2),
                    });

                // Serialize
                string outJson = Newtonsoft.Json.JsonConvert.SerializeObject(probes, Newtonsoft.Json.Formatting.Indented);
                // If TEMP is not set, GetEnvironmentVariable returns null and Path.Combine throws
                // ArgumentNullException, which the catch below reports.
                string outPath = Path.Combine(
                    Environment.GetEnvironmentVariable("TEMP"),
                    "leafsnakeorder_probes.json");
                // WriteAllText replaces any file of the same name left by an earlier run.
                File.WriteAllText(outPath, outJson);

                if (ed != null)
                {
                    // probes.Count is read only after every AddProbe has returned, so on this path
                    // it is 11.
                    ed.WriteMessage("\nLEAFSNAKEORDERDEMO: emitted " + probes.Count +
                        " PanelGroupTradeCalculator.SnakeOrder probes to " + outPath);
                    // The invariant labels are printed text only; nothing in this command
                    // evaluates them.
                    ed.WriteMessage("\n  Invariants: I1 type / I2 null / I3 empty / I4 single / " +
                        "I5 two_same_row / I6 grid_2x2 / I7 grid_2x3 / I8 three_rows_two_cols / " +
                        "I9 rows_out_of_order / I10 row_neg_uses_y / I11 col_neg_uses_x / " +
                        "I12 irregular_row_sizes / I13 alternation / I14 py-reimpl byte-exact.");
                }
            }
            catch (System.Exception ex)
            {
                if (ed != null)
                {
                    // Only the exception message is shown, and every probe built before the
                    // failure is discarded with it.
                    ed.WriteMessage("\nLEAFSNAKEORDERDEMO error: " + ex.Message);
                }
            }
        }

        // ================================================================
        // PROBE HELPERS
        // ================================================================
        private static void AddProbe(
            List<object> probes,
            string name,
            List<TradePanel> input)
        {
            // SnakeOrder receives the raw input, null included, so its own handling of null and
            // empty lists is what gets recorded; an exception here ends the whole command in the
            // catch.
            List<TradePanel> result = PanelGroupTradeCalculator.SnakeOrder(input);

            // Whether the function returned the SAME reference it was given.
            bool sameReference = ReferenceEquals(input, result);

            // sameReference is taken before any null test, so a null input with a null result
            // records same_reference as true, because ReferenceEquals(null, null) is true.
            bool inputWasNull = (input == null);
            // The input is recorded with every panel field, not just handles, so a checker can
            // derive the expected order from X, Y, Row and Col by itself.
            List<object> inputPanelsOut = inputWasNull
                ? null
                : PanelsAsObjects(input);

            // The output is reduced to handles in the order returned, and a null result stays null
            // rather than becoming an empty list.
            List<string> outHandles = result == null
                ? null
                : HandlesOf(result);

            // Property names of this anonymous object become the JSON keys exactly as written;
            // name and label both carry the probe name.
            probes.Add(new
            {
                name              = name,
                label             = name,
                input_was_null    = inputWasNull,
                input_handles     = inputPanelsOut,
                output_handles    = outHandles,
                same_reference    = sameReference,
            });
        }

        /// <summary>
        /// Copies each panel's handle, coordinates and grid indexes into an anonymous object in
        /// list order; the list must not be null.
        /// </summary>
        private static List<object> PanelsAsObjects(List<TradePanel> panels)
        {
            List<object> o = new List<object>();
            foreach (var p in panels)
            {
                o.Add(new
                {
                    handle = p.Handle,
                    x      = p.X,
                    y      = p.Y,
                    row    = p.Row,
                    col    = p.Col,
                });
            }
            return o;
        }

        /// <summary>
        /// Keeps handles in the order of the given list, which is what preserves SnakeOrder's
        /// output order for comparison.
        /// </summary>
        private static List<string> HandlesOf(List<TradePanel> panels)
        {
            List<string> o = new List<string>();
            foreach (var p in panels) o.Add(p.Handle);
            return o;
        }
    }
}
