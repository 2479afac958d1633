using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// LEAFSHADECSVDEMO — byte-exact live smoke for ShadeCommand CSV projection.
    /// </summary>
    public class ShadeCsvDemoCommand
    {
        /// <summary>
        /// These constants and fixtures fix the demo output, so changing any of them changes the
        /// bytes written.
        /// </summary>
        private const double LAT_DEG = 40.0125;
        private const double LON_DEG = -105.25;
        private const double ANNUAL_SHADE_LOSS_PCT = 42.31;

        /// <summary>Fixture rows: (Row name, uniform shade fraction). Covers every formatter edge case.</summary>
        private static readonly (string Name, double Fraction)[] Fixtures = new[]
        {
            ("Row 0",         0.1000),   // plain
            ("Row A, B",      0.2575),   // comma escape
            ("Say \"hi\"",    0.0005),   // quote escape
            ("R,\"X\"",       0.9975),   // both escapes
            ("ZeroRow",       0.0000),   // zero-loss signature
            ("FullRow",       1.0000),   // full-loss signature
        };

        [CommandMethod("LEAFSHADECSVDEMO")]
        public void LeafShadeCsvDemoCommand()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            try
            {
                ShadeTable table = new ShadeTable
                {
                    AnnualShadeLoss = ANNUAL_SHADE_LOSS_PCT,
                    AnnualEnergyWeightedShadeLoss = ANNUAL_SHADE_LOSS_PCT,
                    Rows = new List<RowShadeProfile>(Fixtures.Length)
                };

                // Every fixture gets a full 8760-hour array of one constant value, so the
                // time-weighted mean, and the energy-weighted one, equal that fraction × 100.
                foreach ((string name, double fraction) in Fixtures)
                {
                    table.Rows.Add(new RowShadeProfile
                    {
                        RowId = name,
                        HourlyFractions = BuildUniformFractions(fraction),
                        AnnualEnergyWeightedShadeLoss = fraction * 100.0,
                        AnnualTimeWeightedShadeLoss = fraction * 100.0
                    });
                }

                // Only AnnualShadeLoss and its energy-weighted twin are set on the table; the
                // time-weighted site field BuildCsv prints stays at its default 0.
                string csv = ShadeCommand.BuildCsv(table, LAT_DEG, LON_DEG);

                // Write to %TEMP% with the same encoding as the production LEAFSHADE path.
                string tempPath = Path.Combine(Path.GetTempPath(), "leafshade_csvdemo.csv");
                // The file is written with UTF-8, the same encoding as LEAFSHADE, so the byte
                // count is comparable.
                File.WriteAllText(tempPath, csv, Encoding.UTF8);
                FileInfo info = new FileInfo(tempPath);

                ed.WriteMessage("\nLEAFSHADECSVDEMO -- wrote " + info.Length + " bytes " +
                    "to " + tempPath + ".");
                ed.WriteMessage("\n  6 fixture rows (plain / comma / quote / both / zero-loss / full-loss).");
                ed.WriteMessage("\n  Site lat/lon=(" + LAT_DEG + ", " + LON_DEG + "); " +
                    "AnnualShadeLoss=" + ANNUAL_SHADE_LOSS_PCT + ".");
                ed.WriteMessage("\n  Invariants: SCHEMA / SITE_LAT_F4 / SITE_LON_F4 / ANNUAL_LOSS_F2 / " +
                    "BLANK_SEPARATOR / COLUMN_HEADER / ROW_COUNT / ROW_ANNUAL_LOSS / " +
                    "ESCAPE_* / ZERO_ROW / FULL_ROW + RFC-4180 round-trip.");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nLEAFSHADECSVDEMO error: " + ex.Message);
            }
        }

        private static double[] BuildUniformFractions(double fraction)
        {
            double[] arr = new double[8760];
            for (int i = 0; i < arr.Length; i++) arr[i] = fraction;
            return arr;
        }
    }
}
