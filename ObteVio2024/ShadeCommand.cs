/*
 * Runs the LEAFSHADE command. After a drawing-unit scale prompt it reads the tracker rows and
 * resolves latitude and longitude defaults from the drawing. It then prompts for site latitude,
 * longitude, collector width and CSV path before handing the rows to ShadeTableGenerator. The
 * resulting ShadeTable is written to disk through BuildCsv, and each row's energy-weighted loss is
 * stored in the drawing properties under the block handle at the same index. Cancelling any prompt
 * returns before anything is written, and one telemetry scope wraps the whole run, with a
 * Succeeded or Failed event at the end.
 */
using System;
using System.Collections.Generic;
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
    /// <summary>
    /// LEAFSHADE command — performs 8,760-hour solar shading simulation for a tracker array.
    ///
    /// Reads LEAF-TRACKERS rows, prompts for site lat/lon (with fallback to LEAFSETTINGS
    /// site fields), runs ShadeTableGenerator, and writes results to CSV.
    /// </summary>
    public class ShadeCommand
    {
        /// <summary>
        /// Order matters here: the scale must be known before rows are read, the rows must exist
        /// before the width default can be derived from them, and the table must be generated
        /// before either the CSV or the per-handle losses are stored.
        /// </summary>
        [CommandMethod("LEAFSHADE")]
        public void LeafShadeCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            using (Telemetry.BeginCommandScope("LEAFSHADE"))
            {
                try
                {
                    // A failed or cancelled scale prompt ends the command quietly, with no
                    // telemetry event sent.
                    if (!TerrainUnitsPrompt.TryPromptMetersPerDrawingUnit(ed, out double metersPerUnit, false))
                    {
                        return;
                    }

                    // ---- Step 1: read tracker rows ----
                    List<TrackerRowReader.TrackerEntityGeometry> rowEntities = TrackerRowReader.ReadTrackerEntities(db, metersPerUnit);
                    // Select keeps this list in the same order as rowEntities, which the handle
                    // loop after the CSV write depends on when it pairs table rows with entity
                    // handles by index.
                    List<TrackerRow> rows = rowEntities.Select(g => g.Row).ToList();
                    if (rows.Count == 0)
                    {
                        ed.WriteMessage("\nNo LEAF-TRACKERS tracker rows found. Run LEAFTRACK or LEAFSAT first.");
                        return;
                    }

                    ed.WriteMessage($"\nFound {rows.Count} tracker row(s).");

                    // ---- Step 2: prompt for lat/lon ----
                    // Read site defaults from LEAFTOPO/grid XRecord (dictionary: LEAFTOPO -> grid)
                    double lat = 37.00, lon = 0.00;
                    // Overwrites the 37/0 literals only when a stored site location is found;
                    // otherwise those literals become the prompt defaults.
                    TryReadLatLon(db, ref lat, ref lon);

                    PromptDoubleOptions latOpts = new PromptDoubleOptions(
                        $"\nSite latitude (degrees, +N/-S) <{lat:F4}>: ")
                    {
                        DefaultValue = lat,
                        AllowNone = true,
                        AllowNegative = true,
                    };
                    PromptDoubleResult latRes = ed.GetDouble(latOpts);
                    if (latRes.Status == PromptStatus.Cancel) return;
                    // Cancel aborts the command; an empty reply, reported as None, keeps the
                    // resolved default.
                    double siteLat = latRes.Status == PromptStatus.None ? lat : latRes.Value;
                    // Keeps latitude strictly inside the poles, so an entry of 95 becomes 89.9 and
                    // -120 becomes -89.9; longitude below is passed on without a clamp.
                    siteLat = Math.Max(-89.9, Math.Min(89.9, siteLat));

                    PromptDoubleOptions lonOpts = new PromptDoubleOptions(
                        $"\nSite longitude (degrees, +E/-W) <{lon:F4}>: ")
                    {
                        DefaultValue = lon,
                        AllowNone = true,
                        AllowNegative = true,
                    };
                    PromptDoubleResult lonRes = ed.GetDouble(lonOpts);
                    if (lonRes.Status == PromptStatus.Cancel) return;
                    double siteLon = lonRes.Status == PromptStatus.None ? lon : lonRes.Value;

                    // ---- Step 3: prompt for collector width ----
                    List<double> slaWidths = rows
                        .Where(r => r.GcrRatio > 0 && r.PitchMeters > 0)
                        .Select(r => r.GcrRatio * r.PitchMeters)
                        .OrderBy(w => w)
                        .ToList();
                    // The default width is the median of GCR × pitch over rows where both are
                    // positive, rounded to 2 decimals. For sorted widths 1.8, 2.0, 2.2, 2.4 the
                    // indices are 1 and 2, giving (2.0 + 2.2) / 2 = 2.1. With an odd count both
                    // indices land on the same middle element. With no qualifying rows the default
                    // is 2.0 m.
                    double defaultWidth = slaWidths.Count == 0
                        ? 2.0
                        : Math.Round((slaWidths[(slaWidths.Count - 1) / 2] + slaWidths[slaWidths.Count / 2]) * 0.5, 2);

                    // With AllowZero and AllowNegative false, the editor rejects a typed zero or
                    // negative width, while AllowNone still lets Enter accept the default.
                    PromptDoubleOptions cwOpts = new PromptDoubleOptions(
                        $"\nCollector width across the tracker axis (m) <{defaultWidth:F2}>: ")
                    {
                        DefaultValue = defaultWidth,
                        AllowNone = true,
                        AllowNegative = false,
                        AllowZero = false,
                    };
                    PromptDoubleResult cwRes = ed.GetDouble(cwOpts);
                    if (cwRes.Status == PromptStatus.Cancel) return;
                    double collectorWidth = cwRes.Status == PromptStatus.None ? defaultWidth : cwRes.Value;

                    // Backtracking is fixed on for this command, and MetersPerUnit carries the
                    // scale from the first prompt into the shading geometry.
                    TrackerShadeGeometry geom = new TrackerShadeGeometry
                    {
                        CollectorWidthM = collectorWidth,
                        MetersPerUnit = metersPerUnit,
                        Backtracking = true,
                    };

                    // ---- Step 4: choose output path ----
                    string defaultPath = string.IsNullOrWhiteSpace(db.Filename)
                        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "shade_analysis.csv")
                        : Path.Combine(Path.GetDirectoryName(db.Filename) ?? ".",
                            Path.GetFileNameWithoutExtension(db.Filename) + "_shade.csv");

                    // The default sits beside the saved drawing as <name>_shade.csv, or on the
                    // desktop as shade_analysis.csv when the drawing has no file name yet.
                    PromptStringOptions outOpts = new PromptStringOptions(
                        $"\nCSV output path <{defaultPath}>: ")
                    {
                        AllowSpaces = true,
                        DefaultValue = defaultPath,
                    };
                    PromptResult outRes = ed.GetString(outOpts);
                    if (outRes.Status == PromptStatus.Cancel) return;
                    // Blank input uses the default; any other reply is trimmed of the surrounding
                    // spaces that AllowSpaces lets through.
                    string outPath = string.IsNullOrWhiteSpace(outRes.StringResult) ? defaultPath : outRes.StringResult.Trim();

                    // ---- Step 5: run the 8760-hour shade simulation ----
                    ed.WriteMessage($"\nRunning 8760-hour shading simulation (lat={siteLat:F2} deg, lon={siteLon:F2} deg, W={collectorWidth:F2} m, backtracking on)...");
                    // Rows are passed in rowEntities order; the simulation year is a constant here
                    // rather than a prompt.
                    ShadeTable table = ShadeTableGenerator.Generate(rows, siteLat, siteLon, geom, 2025);

                    // ---- Step 6: write CSV ----
                    string? dir = Path.GetDirectoryName(outPath);
                    // A bare file name gives an empty directory, so no folder is created and the
                    // file is written relative to the process working directory.
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                        Directory.CreateDirectory(dir);

                    string csv = BuildCsv(table, siteLat, siteLon);
                    // Replaces any existing file; with Encoding.UTF8, WriteAllText puts a
                    // byte-order mark before the text.
                    File.WriteAllText(outPath, csv, Encoding.UTF8);

                    // Each row's yearly loss (%) goes under its block handle (hex) for LEAFSHADELOSSMAP
                    // and LEAFCLEARSHADEHEATMAP; the table keeps the rows' order.
                    DrawingProperties dp = new DrawingProperties(doc);
                    for (int j = 0; j < table.Rows.Count; j++)
                        dp.Default.ShadeLossPerModule[rowEntities[j].Handle] = table.Rows[j].AnnualEnergyWeightedShadeLoss;
                    // Saved once after every handle is set; an exception before this point leaves
                    // the CSV on disk but the drawing properties unsaved.
                    dp.Save();

                    ed.WriteMessage("\nLEAFSHADE: shade table written to " + outPath);
                    // The console reports AnnualShadeLoss, while the CSV prints
                    // AnnualEnergyWeightedShadeLoss; ShadeTable documents the two as the same
                    // value.
                    ed.WriteMessage($"\nLEAFSHADE complete. Clear-sky energy-weighted annual shading loss: {table.AnnualShadeLoss:F1}% " +
                                    $"(8760-hour simulation)");

                    Telemetry.TrackEvent("LEAFSHADE", new Dictionary<string, string>
                    {
                        ["command_status"] = "Succeeded",
                        ["count_rows"] = rows.Count.ToString(),
                    });
                }
                catch (IOException ex)
                {
                    // IOException has to be caught before System.Exception, which would otherwise
                    // take it. Both paths print only the message and log Failed.
                    ed.WriteMessage("\nLEAFSHADE file error: " + ex.Message);
                    Telemetry.TrackEvent("LEAFSHADE", new Dictionary<string, string>
                    {
                        ["command_status"] = "Failed",
                    });
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage("\nLEAFSHADE error: " + ex.Message);
                    Telemetry.TrackEvent("LEAFSHADE", new Dictionary<string, string>
                    {
                        ["command_status"] = "Failed",
                    });
                }
            }
        }

        /// <summary>
        /// Layout: a title line, lat/lon with 4 decimals, two array-level losses with 2 decimals, a
        /// blank line, a column header, then one line per row in table order. Numbers use the
        /// invariant culture, so the decimal separator is always a period.
        /// </summary>
        internal static string BuildCsv(ShadeTable table, double latDeg, double lonDeg)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("LEAFSHADE Shade Analysis");
            sb.AppendLine("Site lat (deg)," + latDeg.ToString("F4", System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine("Site lon (deg)," + lonDeg.ToString("F4", System.Globalization.CultureInfo.InvariantCulture));
            // The site block prints the table-level fields as stored; nothing here recomputes them
            // from the rows.
            sb.AppendLine("Clear-sky energy-weighted annual shading loss (%)," + table.AnnualEnergyWeightedShadeLoss.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine("Time-weighted annual shading loss (%)," + table.AnnualTimeWeightedShadeLoss.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
            sb.AppendLine();

            sb.AppendLine("Row,Clear-Sky Energy-Weighted Shade Loss (%),Time-Weighted Shade Loss (%)");

            foreach (RowShadeProfile profile in table.Rows)
            {
                // Only the row id can hold commas or quotes, so it alone goes through EscapeCsv.
                // Losses print with two decimals, e.g. 0.05 stays 0.05 and 100 becomes 100.00.
                sb.AppendLine(
                    EscapeCsv(profile.RowId) + "," +
                    profile.AnnualEnergyWeightedShadeLoss.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "," +
                    profile.AnnualTimeWeightedShadeLoss.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Recomputes a time-weighted loss from the hourly array as the mean fraction times 100, so
        /// fractions 0, 0.5 and 1 give 50. A null or empty array returns 0 instead of dividing by
        /// zero.
        /// </summary>
        internal static double ComputeRowAnnualLoss(RowShadeProfile profile)
        {
            if (profile.HourlyFractions == null || profile.HourlyFractions.Length == 0) return 0;
            double sum = 0;
            for (int i = 0; i < profile.HourlyFractions.Length; i++)
                sum += profile.HourlyFractions[i];
            return (sum / profile.HourlyFractions.Length) * 100.0;
        }

        /// <summary>
        /// Quotes a value only when it holds a comma or double quote, doubling inner quotes: Say
        /// "hi" becomes "Say ""hi""" and Row A, B becomes "Row A, B". Null comes back as an empty
        /// field.
        /// </summary>
        internal static string EscapeCsv(string value)
        {
            if (value == null) return string.Empty;
            if (value.IndexOf(',') >= 0 || value.IndexOf('"') >= 0)
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        /// <summary>
        /// Try to read LEAFSETTINGS/SITE_LAT and /SITE_LON; fall back to LEAFTOPO/grid.
        /// </summary>
        internal static void TryReadLatLon(Database db, ref double lat, ref double lon)
        {
            // The settings-based location takes priority and its third out value is discarded; on
            // success the LEAFTOPO grid Xrecord is never opened.
            if (ShadingSiteLocationDefaults.TryResolve(db, out double resolvedLat, out double resolvedLon, out _))
            {
                lat = resolvedLat;
                lon = resolvedLon;
                return;
            }

            try
            {
                // Each early exit below commits the read-only transaction before returning.
                using (Transaction t = db.TransactionManager.StartTransaction())
                {
                    DBDictionary? nod = t.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                    if (nod == null || !nod.Contains("LEAFTOPO"))
                    {
                        t.Commit(); return;
                    }
                    DBDictionary? topo = t.GetObject(nod.GetAt("LEAFTOPO"), OpenMode.ForRead) as DBDictionary;
                    if (topo == null || !topo.Contains("grid"))
                    {
                        t.Commit(); return;
                    }
                    Xrecord? gridX = t.GetObject(topo.GetAt("grid"), OpenMode.ForRead) as Xrecord;
                    // The Xrecord must hold at least two values; the first is read as latitude and
                    // the second as longitude.
                    TypedValue[]? vals = gridX?.Data?.AsArray();
                    if (vals == null || vals.Length < 2) { t.Commit(); return; }

                    double gridLat = Convert.ToDouble(vals[0].Value);
                    double gridLon = Convert.ToDouble(vals[1].Value);
                    // A stored 0,0 pair counts as unset and keeps the caller's defaults; if either
                    // coordinate is nonzero, both are taken.
                    if (gridLat != 0 || gridLon != 0)
                    {
                        lat = gridLat;
                        lon = gridLon;
                    }
                    t.Commit();
                }
            }
            catch { /* graceful ignore — caller's default 37/0 stays */ }
        }
    }
}
