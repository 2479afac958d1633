/*
 * Renders a fixed six-row ShadeTable through ShadeCommand.BuildCsv into the temp folder, so the
 * CSV layout and field escaping can be inspected without running a simulation. Each fixture
 * becomes a row profile whose hourly array and both annual values come from one constant fraction.
 * The editor then reports the written byte count and a summary.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// DEV command: <c>LEAFSHADECSVDEMO</c>.
    ///
    /// Builds a <see cref="ShadeTable"/> from six fixture rows (plain / comma / quote /
    /// both / zero-loss / full-loss), renders it with <see cref="ShadeCommand.BuildCsv"/>
    /// and writes it to <c>%TEMP%\leafshade_csvdemo.csv</c>.
    /// </summary>
    public class ShadeCsvDemoCommand
    {
        [CommandMethod("LEAFSHADECSVDEMO")]
        public void LeafShadeCsvDemoCommand()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            try
            {
                // AnnualShadeLoss and its energy-weighted twin are set on the table; the CSV's
                // time-weighted site line, which no fixture gives, prints 0.00.
                var table = new ShadeTable
                {
                    AnnualShadeLoss = ANNUAL_SHADE_LOSS_PCT,
                    AnnualEnergyWeightedShadeLoss = ANNUAL_SHADE_LOSS_PCT,
                    Rows = new System.Collections.Generic.List<RowShadeProfile>(Fixtures.Length),
                };
                // BuildCsv prints the stored per-row annual values, not HourlyFractions. With one
                // constant fraction every hour, both annual values are that fraction × 100.
                foreach (var fx in Fixtures)
                {
                    string rowId   = fx.RowId;
                    double fraction = fx.FractionValue;
                    table.Rows.Add(new RowShadeProfile
                    {
                        RowId           = rowId,
                        HourlyFractions = BuildUniformFractions(fraction),
                        AnnualEnergyWeightedShadeLoss = fraction * 100.0,
                        AnnualTimeWeightedShadeLoss = fraction * 100.0,
                    });
                }

                // The site coordinates come out as 40.0125 and -105.2500 through BuildCsv's F4
                // format.
                string csv = ShadeCommand.BuildCsv(table, LAT_DEG, LON_DEG);
                // Path.GetTempPath resolves the user's temp folder, and an earlier demo file there
                // is overwritten.
                string outPath = Path.Combine(Path.GetTempPath(), "leafshade_csvdemo.csv");
                File.WriteAllText(outPath, csv, Encoding.UTF8);

                // FileInfo is read after the write completes, so Length is the full file size,
                // including the byte-order mark that Encoding.UTF8 adds.
                var fi = new FileInfo(outPath);
                ed.WriteMessage(
                    $"\nLEAFSHADECSVDEMO -- wrote {fi.Length} bytes " +
                    $"to {outPath}.");
                ed.WriteMessage(
                    "\n  6 fixture rows (plain / comma / quote / both / zero-loss / full-loss).");
                ed.WriteMessage(
                    $"\n  Site lat/lon=({LAT_DEG}, {LON_DEG}); " +
                    $"AnnualShadeLoss={ANNUAL_SHADE_LOSS_PCT}.");
                ed.WriteMessage(
                    "\n  Invariants: SCHEMA / SITE_LAT_F4 / SITE_LON_F4 / ANNUAL_LOSS_F2 / " +
                    "BLANK_SEPARATOR / COLUMN_HEADER / ROW_COUNT / ROW_ANNUAL_LOSS / " +
                    "ESCAPE_* / ZERO_ROW / FULL_ROW + RFC-4180 round-trip.");
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\nLEAFSHADECSVDEMO error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns one value per hour of a 365-day year (365 × 24 = 8760), all equal, so their
        /// plain mean is the fraction itself.
        /// </summary>
        private static double[] BuildUniformFractions(double fraction)
        {
            var arr = new double[8760];
            for (int i = 0; i < arr.Length; i++) arr[i] = fraction;
            return arr;
        }

        private const double LAT_DEG = 40.0125;
        private const double LON_DEG = -105.2500;
        private const double ANNUAL_SHADE_LOSS_PCT = 42.31;

        /// <summary>
        /// The row ids cover each escaping case: Row A, B is quoted for its comma, Say "hi" has its
        /// quotes doubled, and R,"X" needs both. The fractions print as 10.00, 25.75, 0.05, 99.75,
        /// 0.00 and 100.00 under F2.
        /// </summary>
        private static readonly (string RowId, double FractionValue)[] Fixtures = new[]
        {
            ("Row 0",       0.1),
            ("Row A, B",    0.2575),
            ("Say \"hi\"",  0.0005),
            ("R,\"X\"",     0.9975),
            ("ZeroRow",     0.0),
            ("FullRow",     1.0),
        };
    }
}
