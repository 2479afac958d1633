/*
 * Runs the LEAFSHADE command. It asks for the drawing units and reads tracker rows from the
 * drawing, then prefills a site location from saved drawing data. Next it prompts for latitude,
 * longitude, collector width and CSV path, passes the rows and a TrackerShadeGeometry to
 * ShadeTableGenerator, and writes the text from BuildCsv. Cancelling the latitude, longitude,
 * width or path prompt returns before anything is computed or written. Errors are reported to the
 * editor and recorded as a failed telemetry event. The static helpers are internal, so
 * ShadeCsvDemoCommand can render its own table through BuildCsv.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Test1.Telemetry;

namespace ObteVio
{
    public class ShadeCommand
    {
        /// <summary>
        /// LEAFSHADE -- Shading analysis pipeline.
        ///
        /// (1) Read time-rows from LEAF-TRACKERS.
        /// (2) Prompt for site lat/lon, collector width across the axis, CSV path.
        /// (3) Run the clear-sky energy-weighted annual shading computation.
        /// (4) Write a site-stamped annual shading CSV.
        /// </summary>
        [CommandMethod("LEAFSHADE")]
        public void LeafShadeCommand()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;

            // The command scope encloses the whole try/catch, so the success event and both
            // failure events are tracked while the scope is open.
            using (Telemetry.BeginCommandScope("LEAFSHADE"))
            {
            try
            {
                // A false result, such as a cancelled units prompt, ends the command silently. The
                // metres-per-unit factor is used both to read the rows and in the shade geometry.
                if (!TerrainUnitsPrompt.TryPromptMetersPerDrawingUnit(ed, out double metersPerUnit))
                {
                    return;
                }

                // ----- 1. Read rows -----
                var rows = TrackerRowReader.ReadTrackerRows(db, metersPerUnit);
                // An empty row list ends the command before any site prompt, so no CSV is written.
                if (rows.Count == 0)
                {
                    ed.WriteMessage("\nNo LEAF-TRACKERS tracker rows found. Run LEAFTRACK or LEAFSAT first.");
                    return;
                }
                ed.WriteMessage($"\nFound {rows.Count} tracker row(s).");

                // ----- 2. Location (prefer saved site location) -----
                double lat = 37.0;
                double lon = 0.0;
                TryReadLatLon(db, ref lat, ref lon);

                var latOpts = new PromptDoubleOptions(
                    $"\nSite latitude (degrees, +N/-S) <{lat:F4}>: ") { DefaultValue = lat };
                latOpts.AllowNone = true;
                latOpts.AllowNegative = true;
                // Pressing Enter gives PromptStatus.None, which keeps the shown default; only
                // Cancel aborts.
                var latRes = ed.GetDouble(latOpts);
                if (latRes.Status == PromptStatus.Cancel) return;
                double latDeg = latRes.Status == PromptStatus.None ? lat : latRes.Value;
                // Latitude is clamped to ±89.9 degrees, so an entry of 95 becomes 89.9 and -120
                // becomes -89.9.
                latDeg = Math.Max(-89.9, Math.Min(89.9, latDeg));

                var lonOpts = new PromptDoubleOptions(
                    $"\nSite longitude (degrees, +E/-W) <{lon:F4}>: ") { DefaultValue = lon };
                lonOpts.AllowNone = true;
                lonOpts.AllowNegative = true;
                var lonRes = ed.GetDouble(lonOpts);
                if (lonRes.Status == PromptStatus.Cancel) return;
                double lonDeg = lonRes.Status == PromptStatus.None ? lon : lonRes.Value;

                // ----- 3. Collector width across the axis -----
                var lengths = rows
                    .Where(r => r.GcrRatio > 0 && r.PitchMeters > 0)
                    .Select(r => r.GcrRatio * r.PitchMeters)
                    .OrderBy(w => w)
                    .ToList();
                // The default is the median width rounded to 2 decimals. For sorted widths 1.8,
                // 2.0, 2.2, 2.4 the indices are 1 and 2, giving (2.0 + 2.2) / 2 = 2.1. With an odd
                // count both indices point at the middle value, and with no usable rows the
                // default is 2.0 m.
                double wDefault = lengths.Count == 0
                    ? 2.0
                    : Math.Round((lengths[(lengths.Count - 1) / 2] + lengths[lengths.Count / 2]) * 0.5, 2);
                var wOpts = new PromptDoubleOptions(
                    $"\nCollector width across the tracker axis (m) <{wDefault:F2}>: ") { DefaultValue = wDefault };
                wOpts.AllowNone = true;
                // The prompt refuses typed negative or zero widths.
                wOpts.AllowNegative = false;
                wOpts.AllowZero = false;
                var wRes = ed.GetDouble(wOpts);
                if (wRes.Status == PromptStatus.Cancel) return;
                double collectorWidthM = wRes.Status == PromptStatus.None ? wDefault : wRes.Value;

                // Backtracking is switched on unconditionally for this command, as the progress
                // message states.
                var geom = new TrackerShadeGeometry
                {
                    CollectorWidthM = collectorWidthM,
                    MetersPerUnit = metersPerUnit,
                    Backtracking = true
                };

                // ----- 4. CSV output path -----
                string defaultCsvPath = string.IsNullOrWhiteSpace(db.Filename)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "shade_analysis.csv")
                    : Path.Combine(Path.GetDirectoryName(db.Filename) ?? ".",
                        Path.GetFileNameWithoutExtension(db.Filename) + "_shade.csv");
                var csvOpts = new PromptStringOptions(
                    "\nCSV output path <" + defaultCsvPath + ">: ") { AllowSpaces = true, DefaultValue = defaultCsvPath };
                var csvRes = ed.GetString(csvOpts);
                if (csvRes.Status == PromptStatus.Cancel) return;
                // A blank answer falls back to the default path; a typed path is trimmed of
                // surrounding spaces.
                string csvPath = string.IsNullOrWhiteSpace(csvRes.StringResult) ? defaultCsvPath : csvRes.StringResult.Trim();

                ed.WriteMessage(
                    $"\nRunning 8760-hour shading simulation (lat={latDeg:F2} deg, lon={lonDeg:F2} deg, W={collectorWidthM:F2} m, backtracking on)...");

                // The whole computation runs here, after every prompt has been answered, so a
                // cancel never leaves a partial run.
                var table = ShadeTableGenerator.Generate(
                    rows, latDeg, lonDeg, geom, 2025);

                // A bare file name yields an empty directory, so nothing is created and the file
                // lands in the current working directory. A missing folder is created first so
                // WriteAllText can open the file.
                string? dir = Path.GetDirectoryName(csvPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // WriteAllText replaces any existing file at csvPath.
                File.WriteAllText(csvPath, BuildCsv(table, latDeg, lonDeg), Encoding.UTF8);
                ed.WriteMessage("\nLEAFSHADE: shade table written to " + csvPath);

                // The editor message reports AnnualShadeLoss, while the CSV's site lines use the
                // energy-weighted and time-weighted totals.
                ed.WriteMessage($"\nLEAFSHADE complete. Clear-sky energy-weighted annual shading loss: {table.AnnualShadeLoss:F1}% " +
                             "(8760-hour simulation)");

                Telemetry.TrackEvent("LEAFSHADE", new Dictionary<string, string>
                {
                    ["command_status"] = "Succeeded",
                    ["count_rows"] = rows.Count.ToString()
                });
            }
            catch (IOException ioEx)
            {
                ed.WriteMessage("\nLEAFSHADE file error: " + ioEx.Message);
                Telemetry.TrackEvent("LEAFSHADE", new Dictionary<string, string>
                {
                    ["command_status"] = "Failed"
                });
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\nLEAFSHADE error: " + ex.Message);
                Telemetry.TrackEvent("LEAFSHADE", new Dictionary<string, string>
                {
                    ["command_status"] = "Failed"
                });
            }
            }
        }

        /// <summary>
        /// Builds the annual shading CSV (site header, totals, one line per row).
        /// Internal so <see cref="ShadeCsvDemoCommand"/> can reuse it.
        /// </summary>
        internal static string BuildCsv(ShadeTable table, double latDeg, double lonDeg)
        {
            var sb = new StringBuilder();

            // Site lines are two-field label,value pairs, e.g. a latitude of 37 is written as Site
            // lat (deg),37.0000.
            sb.AppendLine("LEAFSHADE Shade Analysis");
            sb.AppendLine("Site lat (deg)," + latDeg.ToString("F4", CultureInfo.InvariantCulture));
            sb.AppendLine("Site lon (deg)," + lonDeg.ToString("F4", CultureInfo.InvariantCulture));
            // Every number is written with "F2" or "F4" under the invariant culture, so the decimal
            // separator is always a period regardless of the machine's locale.
            sb.AppendLine("Clear-sky energy-weighted annual shading loss (%)," + table.AnnualEnergyWeightedShadeLoss.ToString("F2", CultureInfo.InvariantCulture));
            sb.AppendLine("Time-weighted annual shading loss (%)," + table.AnnualTimeWeightedShadeLoss.ToString("F2", CultureInfo.InvariantCulture));
            sb.AppendLine();

            // Row lines use the same three columns as this header; RowId is escaped so a comma in
            // a name does not split the field.
            sb.AppendLine("Row,Clear-Sky Energy-Weighted Shade Loss (%),Time-Weighted Shade Loss (%)");

            // Rows are written in table order, and a null Rows list throws here.
            foreach (var profile in table.Rows)
            {
                sb.AppendLine(
                    EscapeCsv(profile.RowId) + "," +
                    profile.AnnualEnergyWeightedShadeLoss.ToString("F2", CultureInfo.InvariantCulture) + "," +
                    profile.AnnualTimeWeightedShadeLoss.ToString("F2", CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the annual loss in percent as the unweighted mean of the hourly fractions × 100.
        /// For example, fractions 0, 0.5, 1, 0.5 sum to 2, and 2 / 4 × 100 = 50. A null or empty
        /// array returns 0 instead of dividing by zero.
        /// </summary>
        internal static double ComputeRowAnnualLoss(RowShadeProfile profile)
        {
            if (profile.HourlyFractions == null || profile.HourlyFractions.Length == 0)
            {
                return 0;
            }
            double sum = 0;
            for (int i = 0; i < profile.HourlyFractions.Length; i++)
            {
                sum += profile.HourlyFractions[i];
            }
            return sum / profile.HourlyFractions.Length * 100.0;
        }

        /// <summary>
        /// Null becomes an empty field. A value containing a comma or a double quote is wrapped in
        /// quotes with each inner quote doubled, so Say "hi" becomes "Say ""hi"""; any other value
        /// is returned unchanged.
        /// </summary>
        internal static string EscapeCsv(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            if (value.IndexOf(',') >= 0 || value.IndexOf('"') >= 0)
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }
            return value;
        }

        /// <summary>
        /// Overwrites lat and lon only when a location is found, otherwise the caller's values
        /// stay. The shared site defaults are tried first, then the first two values of the grid
        /// Xrecord under the LEAFTOPO dictionary.
        /// </summary>
        internal static void TryReadLatLon(Database db, ref double lat, ref double lon)
        {
            if (ShadingSiteLocationDefaults.TryResolve(
                    db,
                    out double resolvedLat,
                    out double resolvedLon,
                    out _))
            {
                lat = resolvedLat;
                lon = resolvedLon;
                return;
            }

            // Fallback: lat/lon stored in the LEAFTOPO grid record.
            try
            {
                // Each early exit commits the read-only transaction before leaving; nothing is
                // modified, so commit only closes it.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                    if (nod == null || !nod.Contains("LEAFTOPO"))
                    {
                        tr.Commit();
                        return;
                    }
                    var topoDict = tr.GetObject(nod.GetAt("LEAFTOPO"), OpenMode.ForRead) as DBDictionary;
                    if (topoDict == null || !topoDict.Contains("grid"))
                    {
                        tr.Commit();
                        return;
                    }
                    var gridRec = tr.GetObject(topoDict.GetAt("grid"), OpenMode.ForRead) as Xrecord;
                    var data = gridRec?.Data?.AsArray();
                    if (data == null || data.Length < 2)
                    {
                        tr.Commit();
                        return;
                    }
                    double savedLat = Convert.ToDouble(data[0].Value);
                    double savedLon = Convert.ToDouble(data[1].Value);
                    // A stored pair of exactly 0, 0 counts as no location, so the caller's
                    // defaults are kept.
                    if (savedLat != 0 || savedLon != 0)
                    {
                        lat = savedLat;
                        lon = savedLon;
                    }
                    tr.Commit();
                }
            }
            catch
            {
                // No site stamp -- keep defaults.
            }
        }
    }
}
