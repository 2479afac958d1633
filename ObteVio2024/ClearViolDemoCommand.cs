/*
 * Runs CombinerPositioner.ClearanceViolation on eleven fixed pivot-and-panel cases and saves each
 * case's inputs and returned boolean as an indented JSON array. AddProbe turns compact PanelSpec
 * arrays into PanelInputXY lists, calls the detector and appends an anonymous record. The command
 * method only picks the cases, serializes them and reports. Every call runs before the single
 * write, so an exception anywhere means no file is written.
 */
using System;
using Exception = System.Exception;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.CombinerPlacement;
using Newtonsoft.Json;
using static Autodesk.AutoCAD.Runtime.DisposableWrapper;

[assembly: CommandClass(typeof(ObteVio.ClearViolDemoCommand))]

namespace ObteVio
{
    /// <summary>
    /// Dev / verification command: LEAFCLEARVIOLDEMO.
    ///
    /// Byte-exactness oracle for
    /// <see cref="CombinerPositioner.ClearanceViolation(XY, IReadOnlyList{PanelInputXY}, double)"/>.
    /// Sweeps a curated probe matrix covering the branches of that
    /// geometric detector and writes a JSON payload that a Python harness
    /// (python_reference/combiner_positioner/compare_demo_clearviol.py)
    /// compares against an independent recomputation.
    ///
    /// Probed cases:
    ///   Null panels.
    ///   Empty panels.
    ///   Pivot inside panel.
    ///   Pivot outside panel.
    ///   Pivot at exact radius.
    ///   Zero-size panel.
    ///   Negative-size panel.
    ///   Wider panel.
    ///   Taller panel.
    ///   Multiple panels, last hits.
    ///   Multiple panels, none hit.
    ///
    /// Each probe emits pivot + panels[] + the C# result.
    /// </summary>
    public class ClearViolDemoCommand
    {
        /// <summary>
        /// Editor is null without an active document; the cases still run and the file is still
        /// written.
        /// </summary>
        [CommandMethod("LEAFCLEARVIOLDEMO")]
        public void LeafClearViolDemoCommand()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;
            try
            {
                var probes = new List<object>();
                // Arguments are the name, then pivot X and Y, then panels given as center X,
                // center Y, width along the row and height across the row.
                AddProbe(probes, "null_panels",               0,   0, null);
                AddProbe(probes, "empty_panels",              0,   0, Array.Empty<PanelSpec>());
                AddProbe(probes, "single_inside",             1,   1,
                    new[] { new PanelSpec(0, 0, 10, 10) });
                AddProbe(probes, "single_outside",            10,  10,
                    new[] { new PanelSpec(0, 0, 10, 10) });
                // The pivot lies 5 units from the center, exactly half the 10-unit side, so the
                // recorded boolean shows how the detector treats that boundary distance.
                AddProbe(probes, "exact_radius",              5,   0,
                    new[] { new PanelSpec(0, 0, 10, 10) });
                AddProbe(probes, "zero_size_panel",           0,   0,
                    new[] { new PanelSpec(0, 0, 0, 0) });
                AddProbe(probes, "negative_size_panel",       0,   0,
                    new[] { new PanelSpec(0, 0, -2, -3) });
                // Pivot 8 units out along x from a 20 by 2 panel; the next probe swaps both axes,
                // so together they show whether width and height are handled alike.
                AddProbe(probes, "wider_panel_uses_max",      8,   0,
                    new[] { new PanelSpec(0, 0, 20, 2) });
                AddProbe(probes, "tall_panel_uses_max",       0,   8,
                    new[] { new PanelSpec(0, 0, 2, 20) });
                // Pivot is one unit from the third center on each axis and more than 140 units
                // from the other two.
                AddProbe(probes, "multiple_hit_last",         201, 201,
                    new[] {
                        new PanelSpec(0,   0,   10, 10),
                        new PanelSpec(100, 100, 10, 10),
                        new PanelSpec(200, 200, 10, 10)
                    });
                // Pivot (500,500) is about 424 units from the nearest center, (200,200).
                AddProbe(probes, "multiple_no_hit",           500, 500,
                    new[] {
                        new PanelSpec(0,   0,   10, 10),
                        new PanelSpec(100, 100, 10, 10),
                        new PanelSpec(200, 200, 10, 10)
                    });

                var json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                // If TEMP is unset, GetEnvironmentVariable returns null, Path.Combine throws and
                // the catch reports it.
                var outPath = System.IO.Path.Combine(
                    System.Environment.GetEnvironmentVariable("TEMP"),
                    "leafclearviol_probes.json");
                System.IO.File.WriteAllText(outPath, json);

                if (ed != null)
                {
                    ed.WriteMessage(
                        "\nLEAFCLEARVIOLDEMO: emitted " + probes.Count +
                        " CombinerPositioner.ClearanceViolation probes to " + outPath);
                    ed.WriteMessage(
                        "\n  Invariants: I1 type / I2 null / I3 empty / I4 inside / I5 outside / I6 exact-r / I7 zero-size / I8 negative-size / I9 wider-max / I10 tall-max / I11 multi-hit-last / I12 multi-no-hit / I13 translation / I14 py-reimpl byte-exact.");
                }
            }
            catch (Exception ex)
            {
                if (ed != null) ed.WriteMessage("\nLEAFCLEARVIOLDEMO error: " + ex.Message);
            }
        }

        /// <summary>
        /// A null array is passed on as a null list and an empty array as an empty list, so the
        /// detector sees these as two separate cases. Handles are built as "h" + X + "_" + Y, for
        /// example "h100_100", and are not written to the JSON.
        /// </summary>
        private static void AddProbe(
            List<object> probes, string name,
            double pointX, double pointY, PanelSpec[] panels)
        {
            List<PanelInputXY> panelList = panels == null ? null : new List<PanelInputXY>();
            if (panels != null)
                foreach (var p in panels)
                    panelList.Add(new PanelInputXY
                    {
                        Handle = "h" + p.X + "_" + p.Y,
                        Center = new XY(p.X, p.Y),
                        WidthAlongRow = p.WidthAlongRow,
                        HeightAcrossRow = p.HeightAcrossRow,
                    });
            var pivot = new XY(pointX, pointY);
            bool result = CombinerPositioner.ClearanceViolation(pivot, panelList);
            // Stores the original PanelSpec array rather than the converted list (null in the
            // first case); expected is the C# result itself.
            probes.Add(new
            {
                name = name,
                label = name,
                pointX = pointX,
                pointY = pointY,
                panels = panels,
                expected = result,
            });
        }

        /// <summary>
        /// Newtonsoft serializes these public fields, which is how the panel values reach the JSON.
        /// </summary>
        private sealed class PanelSpec
        {
            public double X; public double Y;
            public double WidthAlongRow; public double HeightAcrossRow;
            public PanelSpec(double x, double y, double w, double h)
            { X = x; Y = y; WidthAlongRow = w; HeightAcrossRow = h; }
        }
    }
}
