using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ObteVio
{
    /// <summary>
    /// LEAFPERMODULESHADEDEMO — walks a fixed 3-row synthetic tracker layout
    /// through <see cref="PerModuleShadeTableGenerator"/> at a fixed (lat, lon)
    /// for year 2025 and writes one CSV row per module slot into a temp file.
    /// </summary>
    /// <remarks>
    /// <para>
    /// No drawing is read or modified; one temp-file write plus editor output.
    /// </para>
    /// <para>
    /// <b>Fixture:</b>
    /// <list type="bullet">
    /// <item><description>3 rows, pitch 5 m, row length 20 m.</description></item>
    /// <item><description>10 module slots per row, RailOverhangM = 0.</description></item>
    /// <item><description>Collector width 1.5 m, 1 m per drawing unit, no backtracking.</description></item>
    /// <item><description>Location lat 40, lon -105; year 2025.</description></item>
    /// </list>
    /// </para>
    /// <para>
    /// <b>Output format:</b> two <c>#</c>-prefixed annotation lines (title and
    /// fixture description), a <c>#</c>-prefixed site annual shade loss line,
    /// then the header <c>row_index,module_index,annual_shade_loss_fraction</c>
    /// and one line per module. Fractions and the site loss are written with F9
    /// in the invariant culture.
    /// </para>
    /// </remarks>
    public class PerModuleShadeDemoCommand
    {
        [CommandMethod("LEAFPERMODULESHADEDEMO")]
        public void LeafPerModuleShadeDemoCommand()
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc =
                Application.DocumentManager.MdiActiveDocument;
            // Unlike the other demo commands, this one dereferences doc without a null check, so
            // it needs an active document.
            Autodesk.AutoCAD.EditorInput.Editor ed = doc.Editor;

            try
            {
                // --- Synthetic tracker fixture (3 rows × 10 slots, 5 m
                //     pitch, 20 m length). -------------------------------------
                List<TrackerRow> fixRows = new List<TrackerRow>(3);
                const double rowLength = 20.0;
                const double rowPitch = 5.0;
                const int nRows = 3;
                const int nSlots = 10;
                for (int r = 0; r < nRows; r++)
                {
                    // The rows are parallel along +Y and spaced 5 m apart in X, so rows 0 and 2
                    // are 10 m apart and both flank row 1.
                    double x = r * rowPitch;
                    fixRows.Add(new TrackerRow
                    {
                        AxisStart = (x, 0.0),
                        AxisEnd = (x, rowLength),
                        ModuleSlots = nSlots,
                        LengthMeters = rowLength,
                        RailOverhangM = 0.0,
                        RowIndex = r
                    });
                }

                const double lat = 40.0;
                const double lon = -105.0;
                const int year = 2025;
                TrackerShadeGeometry geometry = new TrackerShadeGeometry
                {
                    CollectorWidthM = 1.5,
                    MetersPerUnit = 1.0,
                    Backtracking = false
                };

                PerModuleShadeTable table = PerModuleShadeTableGenerator.Generate(
                    fixRows, lat, lon, geometry, year);

                string path = System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(),
                    "leafpermodule_shade_demo.csv");
                // The file is deleted first, although StreamWriter(path) would truncate it anyway.
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);

                // The invariant culture keeps '.' as the decimal separator, so commas only ever
                // separate CSV fields.
                CultureInfo inv = CultureInfo.InvariantCulture;
                using (StreamWriter w = new StreamWriter(path))
                {
                    // Annotation lines: title, fixture description, and the
                    // site annual shade loss percentage.
                    w.WriteLine("# LEAFPERMODULESHADEDEMO Q21 per-module annual shade-loss decomposition");
                    w.WriteLine("# fixture: " +
                        nRows.ToString(inv) + " rows x " + nSlots.ToString(inv) +
                        " slots, row_length=" + rowLength.ToString(inv) +
                        " m, row_pitch=" + rowPitch.ToString(inv) +
                        " m, collector_width=" + geometry.CollectorWidthM.ToString(inv) +
                        " m, lat=" + lat.ToString(inv) +
                        ", lon=" + lon.ToString(inv) + ", year=" + year.ToString(inv));
                    // The site loss is already a percentage, while the per-module column holds
                    // fractions in [0, 1].
                    w.WriteLine("# site_annual_shade_loss_pct=" +
                        table.AnnualShadeLoss.ToString("F9", inv));
                    w.WriteLine("row_index,module_index,annual_shade_loss_fraction");
                    for (int k = 0; k < table.Modules.Count; k++)
                    {
                        ModuleShadeResult m = table.Modules[k];
                        w.WriteLine(
                            m.RowIndex.ToString(inv) + "," +
                            m.ModuleIndex.ToString(inv) + "," +
                            m.AnnualShadeLossFraction.ToString("F9", inv));
                    }
                }

                FileInfo outInfo = new FileInfo(path);
                ed.WriteMessage("\nLEAFPERMODULESHADEDEMO - wrote " + outInfo.Length +
                    " bytes to " + path + ".");
                // This message uses the current culture and F4, so it may differ in format from
                // the file.
                ed.WriteMessage("\n  " + table.Modules.Count + " module entries; " +
                    "site annual shade loss = " + table.AnnualShadeLoss.ToString("F4") + "%.");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nLEAFPERMODULESHADEDEMO error: " + ex.Message);
            }
        }
    }
}
