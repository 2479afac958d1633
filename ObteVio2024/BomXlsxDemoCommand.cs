/*
 * Builds three parallel tracker rows, each 20 units long, 5 units apart and with ten slots, and
 * computes a BOM with 5 m pile spacing. It generates pile coordinates from the same rows and
 * writes the BOM and piles through TrackerBomXlsxExporter.Write into an .xlsx in the temp folder.
 * The summary shows the pile count from Compute next to the count from GeneratePileCoordinates so
 * the two can be compared.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ObteVio.Core;

namespace ObteVio
{
    /// <summary>
    /// Debug-only command that exercises TrackerBomXlsxExporter.Write on a small
    /// synthetic tracker layout and writes the workbook to the temp folder.
    ///
    /// NOT PUBLIC -- intentionally undocumented.
    /// </summary>
    public class BomXlsxDemoCommand
    {
        [CommandMethod("LEAFBOMXLSXDEMO")]
        public void LeafBomXlsxDemoCommand()
        {
            var ed = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor;

            try
            {
                // Minimal TrackerRow array: 3 rows of a 10-module-span tracker.
                var rows = new List<TrackerRow>(3);
                // x takes the values 0, 5 and 10, and RowIndex follows i, unlike the other demo
                // commands, which leave it at 0.
                for (int i = 0; i < 3; i++)
                {
                    double x = i * 5.0;
                    rows.Add(new TrackerRow
                    {
                        AxisStart = (x, 0.0), AxisEnd = (x, 20.0),
                        ModuleSlots = 10, LengthMeters = 20.0,
                        RailOverhangM = 0.0, RowIndex = i
                    });
                }

                var module = new TrackerModuleSpec
                {
                    AlongAxisM = 1.0, CrossAxisM = 2.0, GapM = 0.02, PmaxW = 600.0
                };

                // Compute and GeneratePileCoordinates receive the same list and the same 5 m
                // spacing, so their pile counts come from identical input.
                var bomResult = TrackerBomCalculator.Compute(rows, module, pileSpacingM: 5.0);

                var piles = TrackerBomXlsxExporter.GeneratePileCoordinates(
                    rows, pileSpacingM: 5.0, null, 1.2);

                string outPath = Path.Combine(Path.GetTempPath(), "leafbomxlsx_demo.xlsx");
                // Any earlier workbook is deleted first; the using block closes the stream before
                // FileInfo reads the length below.
                if (File.Exists(outPath)) File.Delete(outPath);
                using (var fs = File.Create(outPath))
                    TrackerBomXlsxExporter.Write(fs, bomResult, rows, piles, null);

                var fi = new FileInfo(outPath);
                ed.WriteMessage($"\nLEAFBOMXLSXDEMO - wrote {fi.Length} bytes to {outPath}.");
                ed.WriteMessage($"\n  {bomResult.TotalRows} rows, {bomResult.TotalModules} modules, " +
                                 $"{bomResult.TotalTubeLengthM} m tube, {bomResult.TotalPiles} piles (Compute), " +
                                 $"{piles.Count} piles (GeneratePileCoordinates), " +
                                 $"{bomResult.TotalDcCapacityKwp} kWp.");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nLEAFBOMXLSXDEMO error: " + ex.Message);
            }
        }
    }
}
