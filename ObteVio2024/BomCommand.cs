/*
 * Runs LEAFBOM. It asks for the meters-per-drawing-unit factor and a pile spacing, reads the
 * tracker rows in the drawing and takes the active module spec. It passes all of them to
 * TrackerBomCalculator.Compute, prints the totals and writes the result's CSV to a path the user
 * confirms. Everything runs inside a telemetry command scope. A success event with counts is sent
 * only after the CSV is written, and either catch sends a failure event. Cancelling a prompt, or
 * finding no rows, ends the command early without an event. ReadStoredModule turns any error
 * reading the stored module into a default TrackerModuleSpec, so a missing spec does not stop the
 * BOM.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Test1.Telemetry;


namespace ObteVio
{
    /// <summary>
    /// LEAFBOM — compute a Bill of Materials for the tracker row content in the current drawing.
    ///
    /// Reads Branch/PVCase tracker rows, applies the current module spec and pile spacing,
    /// and writes a CSV summary.
    /// </summary>
    public class BomCommand
    {
        [CommandMethod("LEAFBOM")]
        public void LeafBomCommand()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;

            // The scope is disposed on every way out of the block, including the early returns
            // after a cancelled prompt or an empty drawing.
            using (global::Test1.Telemetry.Telemetry.BeginCommandScope("LEAFBOM"))
            {
                try
                {
                    // ── 1. Read drawing-units conversion using the startup flow. ──
                    if (!TerrainUnitsPrompt.TryPromptMetersPerDrawingUnit(ed, out double metersPerUnit))
                        return;

                    // ── 2. Prompt for pile spacing ─────────────────────────────────
                    const double defaultPileSpacingM = 5.0;

                    var pileOpts = new Autodesk.AutoCAD.EditorInput.PromptDoubleOptions(
                        $"\nPile spacing (m centre-to-centre) <{defaultPileSpacingM:F1}>: ")
                    {
                        DefaultValue = defaultPileSpacingM
                    };
                    // AllowNone lets a bare Enter return PromptStatus.None, which is mapped to the
                    // default below; zero and negative input are rejected by the prompt itself, so
                    // the spacing passed on is positive.
                    pileOpts.AllowNone     = true;
                    pileOpts.AllowNegative = false;
                    pileOpts.AllowZero     = false;

                    var pileResult = ed.GetDouble(pileOpts);
                    // Only Cancel ends the command here; every other status goes through the
                    // ternary below.
                    if (pileResult.Status == PromptStatus.Cancel)
                        return;

                    // An empty response falls back to the default value.
                    double pileSpacingM = pileResult.Status == PromptStatus.None
                        ? pileOpts.DefaultValue
                        : pileResult.Value;

                    // ── 3. Read tracker rows from drawing ──────────────────────────
                    var rows = TrackerRowReader.ReadTrackerRows(db, metersPerUnit);
                    ed.WriteMessage($"\nFound {rows.Count} tracker row(s) in drawing.");

                    // With no rows the command returns before Compute, so no CSV is written and no
                    // telemetry event is sent.
                    if (rows.Count == 0)
                    {
                        ed.WriteMessage("\nNo Branch or PVCase tracker rows found.");
                        return;
                    }

                    // ── 4. Read current module spec ────────────────────────────────
                    var module = ReadStoredModule(db);

                    // ── 5. Compute BOM ─────────────────────────────────────────────
                    var bom = TrackerBomCalculator.Compute(rows, module, pileSpacingM);

                    // ── 6. Print summary to command line ───────────────────────────
                    ed.WriteMessage("\n--- LEAFBOM Summary ---");
                    ed.WriteMessage($"\n  Tracker table sections : {bom.TotalRows}");
                    ed.WriteMessage($"\n  PV module slots        : {bom.TotalModules}");
                    ed.WriteMessage($"\n  Total tube length      : {bom.TotalTubeLengthM:F1} m");
                    ed.WriteMessage($"\n  Estimated piles        : {bom.TotalPiles} (at {pileSpacingM:F1} m c/c)");
                    ed.WriteMessage($"\n  Drive units            : {bom.TotalDriveUnits}");
                    // The line appears only when the capacity is positive; the second figure
                    // divides by 1000, so 2500.0 kWp prints as 2.500 MWp.
                    if (bom.TotalDcCapacityKwp > 0.0)
                        ed.WriteMessage($"\n  DC capacity (nameplate): {bom.TotalDcCapacityKwp:F1} kWp ({bom.TotalDcCapacityKwp / 1000.0:F3} MWp)");

                    // ── 7. Write CSV ───────────────────────────────────────────────
                    string defaultPath = string.IsNullOrWhiteSpace(db.Filename)
                        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "tracker_bom.csv")
                        : Path.Combine(Path.GetDirectoryName(db.Filename),
                                       Path.GetFileNameWithoutExtension(db.Filename) + "_bom.csv");

                    // An empty drawing file name gives tracker_bom.csv in the Personal folder;
                    // otherwise the CSV sits next to the drawing, so site.dwg gives site_bom.csv.
                    var pathOpts = new Autodesk.AutoCAD.EditorInput.PromptStringOptions(
                        $"\nCSV output path <{defaultPath}>: ")
                    {
                        AllowSpaces = true,
                        DefaultValue = defaultPath
                    };

                    var pathResult = ed.GetString(pathOpts);
                    if (pathResult.Status == PromptStatus.Cancel)
                        return;

                    // A blank answer uses the default, and Trim strips the spaces that AllowSpaces
                    // lets the user type around the path.
                    string outPath = string.IsNullOrWhiteSpace(pathResult.StringResult)
                        ? defaultPath
                        : pathResult.StringResult.Trim();

                    // A bare file name has an empty directory part, so nothing is created and the
                    // file is written relative to the process working directory.
                    string dir = Path.GetDirectoryName(outPath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                        Directory.CreateDirectory(dir);

                    // Encoding.UTF8 writes a byte-order mark at the start of the file.
                    File.WriteAllText(outPath, bom.ToCsv(), Encoding.UTF8);
                    ed.WriteMessage($"\nLEAFBOM: BOM written to {outPath}");
                    global::Test1.Telemetry.Telemetry.TrackEvent("LEAFBOM", new Dictionary<string, string>
                    {
                        ["command_status"] = "Succeeded",
                        ["count_rows"] = bom.TotalRows.ToString(),
                        ["count_modules"] = bom.TotalModules.ToString(),
                        ["count_piles"] = bom.TotalPiles.ToString()
                    });
                }
                catch (System.IO.IOException ex)
                {
                    // This catch must stay before the general one, so that file errors get their
                    // own message while sending the same failure event.
                    ed.WriteMessage($"\nLEAFBOM file error: {ex.Message}");
                    global::Test1.Telemetry.Telemetry.TrackEvent("LEAFBOM", new Dictionary<string, string>
                    {
                        ["command_status"] = "Failed",
                    });
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage($"\nLEAFBOM error: {ex.Message}");
                    global::Test1.Telemetry.Telemetry.TrackEvent("LEAFBOM", new Dictionary<string, string>
                    {
                        ["command_status"] = "Failed",
                    });
                }
            }
        }

        /// <summary>
        /// Reads the active module spec from the drawing's default properties.
        /// Falls back to a default spec when it cannot be read.
        /// </summary>
        private static TrackerModuleSpec ReadStoredModule(Database db)
        {
            // Any exception while reading the defaults or the active module yields a new
            // TrackerModuleSpec with its default values.
            try
            {
                var defaults = new DrawingProperties().Default;
                return ModuleCommand.GetActiveModule(defaults);
            }
            catch (System.Exception)
            {
                // Fall back to the default module spec.
                return new TrackerModuleSpec();
            }
        }
    }
}
