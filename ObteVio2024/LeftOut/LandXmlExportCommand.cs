/*
 * Two commands export the drawing's stored terrain grid to a file, one as LandXML and one as CSV.
 * Both follow the same path: ask for meters per drawing unit, rebuild the grid with
 * TrackerCommand.TryReadTerrainInterpolator, offer a default output path beside the drawing, let
 * TerrainExporter serialize the grid, write the text as UTF-8, then report counts and send a
 * telemetry event. Each run sits inside a telemetry command scope. Exceptions inside it become a
 * Failed event and a command-line message. Cancelling or finding no terrain returns early and
 * sends no event.
 */
using System;
using System.IO;
using System.Text;

using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

using Test1.Telemetry;

namespace ObteVio
{
    /// <summary>
    /// LEAFLANDXML / LEAFTERRAINCSV — export the drawing's loaded terrain
    /// grid as a standalone <b>LandXML</b> file or a <b>CSV</b> file.
    ///
    /// <b>LEAFLANDXML</b> — writes a LandXML file with
    /// (rows - 1) × (cols - 1) × 2 triangles.
    ///
    /// <b>LEAFTERRAINCSV</b> — writes the grid points as a CSV file.
    ///
    /// <b>Prerequisite:</b> run LEAFTOPO to load or generate terrain data.
    /// </summary>
    public class LandXmlExportCommand
    {
        // ------------------------------------------------------------------ //
        // LEAFLANDXML
        // ------------------------------------------------------------------ //

        [CommandMethod("LEAFLANDXML")]
        public void LeafLandXmlCommand()
        {
            // Everything works on the active document, so the export reads the terrain of
            // whichever drawing has focus.
            Document      doc  = Application.DocumentManager.MdiActiveDocument;
            Database      db   = doc.Database;
            Editor        ed   = doc.Editor;

            // Disposing the scope closes it on every exit, early returns included.
            using (Telemetry.BeginCommandScope("LEAFLANDXML"))
            {
                try
                {
                    // -- 1. Units -----------------------------------------------
                    double metersPerUnit = PromptUnits(ed);
                    // A NaN from the units prompt ends the command before any terrain is read or
                    // file written.
                    if (double.IsNaN(metersPerUnit)) return;

                    // -- 2. Terrain --------------------------------------------
                    TerrainGridInterpolator g = TrackerCommand.TryReadTerrainInterpolator(
                        db, metersPerUnit);
                    // A null grid means the drawing holds no readable terrain record for the given
                    // units.
                    if (g == null)
                    {
                        ed.WriteMessage("\nNo LEAFTOPO terrain data found. " +
                                        "Run LEAFTOPO first to import terrain.");
                        return;
                    }

                    // -- 3. Output path ----------------------------------------
                    string defaultDir = db.Filename is string fn && !string.IsNullOrWhiteSpace(fn)
                        ? Path.GetDirectoryName(fn)
                        : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    // An unsaved drawing has an empty Filename, so the base name falls back to
                    // "terrain". For example, C:\proj\site.dwg gives C:\proj\site_terrain.xml.
                    string dwgName  = string.IsNullOrWhiteSpace(db.Filename)
                        ? "terrain"
                        : Path.GetFileNameWithoutExtension(db.Filename);
                    string defaultPath = Path.Combine(defaultDir, dwgName + "_terrain.xml");

                    PromptStringOptions psFile = new PromptStringOptions(
                        "\nOutput LandXML file path <" + defaultPath + ">: ")
                    {
                        AllowSpaces  = true,
                        DefaultValue = defaultPath
                    };
                    PromptResult resFile = ed.GetString(psFile);
                    // Only Cancel exits here; an empty reply falls through and the default path is
                    // used.
                    if (resFile.Status == PromptStatus.Cancel) return;

                    string outPath = string.IsNullOrWhiteSpace(resFile.StringResult)
                        ? defaultPath
                        : resFile.StringResult.Trim();

                    // The check ignores case, so "out" becomes "out.xml", "Out.XML" is kept, and
                    // "out.txt" becomes "out.txt.xml".
                    if (!outPath.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                        outPath += ".xml";

                    // Each grid cell splits into two triangles. A 21 × 21 grid has 400 cells,
                    // giving 800 triangles.
                    ed.WriteMessage(
                        $"\nExporting {g.Rows} × {g.Cols} grid " +
                        $"({(g.Rows * g.Cols)} points, " +
                        $"{(g.Rows - 1) * (g.Cols - 1) * 2} triangles)…");

                    // The source label "LEAFTOPO" and the units factor go to the serializer, which
                    // builds the whole document in memory before anything is written.
                    string xml = TerrainExporter.ToLandXml(g, "LEAFTOPO", metersPerUnit);
                    // WriteAllText replaces any existing file at outPath. Encoding.UTF8 writes a
                    // byte-order mark first.
                    File.WriteAllText(outPath, xml, Encoding.UTF8);

                    ed.WriteMessage($"\nLEAFLANDXML - Exported to: {outPath}");
                    ed.WriteMessage($"\n  Grid: {g.Rows} rows × {g.Cols} cols");
                    ed.WriteMessage($"\n  Points: {g.Rows * g.Cols}");
                    ed.WriteMessage($"\n  Triangles: {(g.Rows - 1) * (g.Cols - 1) * 2}");

                    // The event is only reached after the file write returned, so "Succeeded"
                    // means the file exists on disk.
                    Telemetry.TrackEvent("LEAFLANDXML",
                        new System.Collections.Generic.Dictionary<string, string>
                        {
                            ["command_status"] = "Succeeded",
                            ["count_points"]   = (g.Rows * g.Cols).ToString()
                        });
                }
                catch (System.Exception ex)
                {
                    // Only the exception message is shown; the stack trace is dropped.
                    ed.WriteMessage("\nLEAFLANDXML error: " + ex.Message);
                    Telemetry.TrackEvent("LEAFLANDXML",
                        new System.Collections.Generic.Dictionary<string, string>
                        {
                            ["command_status"] = "Failed"
                        });
                }
            }
        }

        // ------------------------------------------------------------------ //
        // LEAFTERRAINCSV
        // ------------------------------------------------------------------ //

        [CommandMethod("LEAFTERRAINCSV")]
        public void LeafTerrainCsvCommand()
        {
            Document      doc  = Application.DocumentManager.MdiActiveDocument;
            Database      db   = doc.Database;
            Editor        ed   = doc.Editor;

            using (Telemetry.BeginCommandScope("LEAFTERRAINCSV"))
            {
                try
                {
                    // -- 1. Units -----------------------------------------------
                    double metersPerUnit = PromptUnits(ed);
                    if (double.IsNaN(metersPerUnit)) return;

                    // -- 2. Terrain --------------------------------------------
                    TerrainGridInterpolator g = TrackerCommand.TryReadTerrainInterpolator(
                        db, metersPerUnit);
                    // Same guard as the LandXML export: no stored terrain means no file is
                    // created.
                    if (g == null)
                    {
                        ed.WriteMessage("\nNo LEAFTOPO terrain data found. " +
                                        "Run LEAFTOPO first to import terrain.");
                        return;
                    }

                    // -- 3. Output path ----------------------------------------
                    string defaultDir = db.Filename is string fn && !string.IsNullOrWhiteSpace(fn)
                        ? Path.GetDirectoryName(fn)
                        : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    string dwgName  = string.IsNullOrWhiteSpace(db.Filename)
                        ? "terrain"
                        : Path.GetFileNameWithoutExtension(db.Filename);
                    // The default name pairs with the LandXML default, so site.dwg gives
                    // site_terrain.csv in the same folder.
                    string defaultPath = Path.Combine(defaultDir, dwgName + "_terrain.csv");

                    PromptStringOptions psFile = new PromptStringOptions(
                        "\nOutput CSV file path <" + defaultPath + ">: ")
                    {
                        AllowSpaces  = true,
                        DefaultValue = defaultPath
                    };
                    PromptResult resFile = ed.GetString(psFile);
                    if (resFile.Status == PromptStatus.Cancel) return;

                    string outPath = string.IsNullOrWhiteSpace(resFile.StringResult)
                        ? defaultPath
                        : resFile.StringResult.Trim();

                    // Same extension rule as the XML path: "pts" becomes "pts.csv".
                    if (!outPath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                        outPath += ".csv";

                    // The count is computed once and reused in both the progress message and the
                    // telemetry payload.
                    int pointCount = g.Rows * g.Cols;
                    ed.WriteMessage($"\nExporting {pointCount} terrain points…");

                    // metersPerUnit is passed so the exporter can convert grid coordinates.
                    string csv = TerrainExporter.ToCsv(g, metersPerUnit);
                    File.WriteAllText(outPath, csv, Encoding.UTF8);

                    ed.WriteMessage($"\nLEAFTERRAINCSV - Exported to: {outPath}");
                    ed.WriteMessage($"\n  Points: {pointCount}");
                    ed.WriteMessage($"\n  Grid: {g.Rows} rows × {g.Cols} cols");

                    Telemetry.TrackEvent("LEAFTERRAINCSV",
                        new System.Collections.Generic.Dictionary<string, string>
                        {
                            ["command_status"] = "Succeeded",
                            ["count_points"]   = pointCount.ToString()
                        });
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage("\nLEAFTERRAINCSV error: " + ex.Message);
                    Telemetry.TrackEvent("LEAFTERRAINCSV",
                        new System.Collections.Generic.Dictionary<string, string>
                        {
                            ["command_status"] = "Failed"
                        });
                }
            }
        }

        // ------------------------------------------------------------------ //
        // Private helpers
        // ------------------------------------------------------------------ //

        private static double PromptUnits(Editor ed)
            => TerrainUnitsPrompt.PromptMetersPerDrawingUnit(ed, false);
    }
}
