/*
 * Runs a solar-layout capacity sweep inside AutoCAD. The command reads a unit factor, a boundary
 * polyline converted to meters, the module size and power, GCR and tilt ranges, and a scenario
 * cap, and collects them in a CapacityIterationSettings object. RunIteration checks the cap, turns
 * the settings into a TrackerModuleSpec and two CapacityRange values, and passes them to
 * CapacityIterationCalculator.Enumerate. Argument errors come back as a failed
 * CapacityIterationOutcome rather than being thrown. On success the command prints up to ten
 * scenarios and offers a CSV export. Encode and Decode convert the settings to and from one
 * comma-separated line that begins with a fixed header.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Test1.Telemetry;

namespace ObteVio
{
    /// <summary>
    /// LEAFCAPACITYITERATE command wiring for the capacity-iteration enumerator.
    ///
    /// This is the AutoCAD command surface for the cascade DP enumerator. It:
    ///   1. Acquires the active drawing + editor.
    ///   2. Prompts for the unit conversion factor (meters per drawing unit).
    ///   3. Pick a site-boundary polyline.
    ///   4. Prompts for the module spec (cross-axis dim, along-axis dim, optional
    ///      gap, rated Pmax).
    ///   5. Prompts for the sweep ranges: GCR min/max/count + tilt min/max/count.
    ///   6. Prompts for the max-scenarios cap (defaults to DefaultMaxScenarios).
    ///   7. Runs <see cref="CapacityIterationCommand.RunIteration"/>, reports
    ///      the top scenario summary inline + writes a sortable CSV beside the DWG.
    ///
    /// The pure logic underneath (<see cref="RunIteration"/>) is deterministic.
    /// </summary>
    public class CapacityIterationCommand
    {
        /// <summary>
        /// Engine-side guard rails for the user-supplied GCR + tilt sweeps:
        /// GCR in (0,1]; tilt finite.
        /// </summary>
        internal const double GcrMin = 1e-06;

        /// <summary>
        /// Upper bound for the GCR sweep (= 1.0 exactly).
        /// </summary>
        internal const double GcrMaxAllowed = 1.0;

        /// <summary>
        /// Compile-time default for the max-scenarios cap.
        /// </summary>
        internal const int DefaultMaxScenarios = 100;

        /// <summary>
        /// Absolute ceiling on the max-scenarios cap.
        /// </summary>
        internal const int AbsoluteMaxScenarios = 100;

        /// <summary>
        /// File-line header sentinel for the capacity-iteration encoding.
        /// Lets a replay reject settings from a different command.
        /// </summary>
        private const string EncodeHeader = "leaf-capacity-iteration-v1";

        [CommandMethod("LEAFCAPACITYITERATE")]
        public void LeafCapacityIterateCommand()
        {
            // Works on whichever drawing is active when the command starts; the database and
            // editor below both come from that one document.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            // The telemetry scope is disposed when the command leaves this block, whether it
            // returns early, succeeds or fails.
            using (Telemetry.BeginCommandScope("LEAFCAPACITYITERATE"))
            {
                // Any exception not handled further down is caught at the end of this try. This
                // covers the prompts, the transaction and the enumeration. The exception is
                // written to the command line and tracked as a Failed command.
                try
                {
                    // The caller treats NaN as the cancel signal from the units prompt. Every
                    // other value is used as a plain multiplier on drawing coordinates.
                    double metersPerUnit = PromptUnits(ed);
                    if (double.IsNaN(metersPerUnit))
                    {
                        return; // user cancelled during prompt
                    }

                    PromptEntityOptions peo = new PromptEntityOptions("\nPick site-boundary polyline: ");
                    peo.SetRejectMessage("\nMust be a polyline.");
                    // With exactMatch false, classes derived from Polyline are also accepted by
                    // the picker.
                    peo.AddAllowedClass(typeof(Polyline), exactMatch: false);
                    PromptEntityResult per = ed.GetEntity(peo);
                    if (per.Status != PromptStatus.OK)
                    {
                        return;
                    }

                    List<(double X, double Y)> boundary;

                    // The vertices are copied out while the transaction is open, because the
                    // entity read here is only valid inside it. The entity is opened ForRead and
                    // nothing is changed, so Commit just ends the transaction.
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        // The picker already limits the choice to polylines, and this cast plus
                        // the null check below stop the command if anything else comes through.
                        Polyline? site = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Polyline;
                        if (site == null)
                        {
                            ed.WriteMessage("\nLEAFCAPACITYITERATE: selected entity is not a polyline.");
                            tr.Commit();
                            return;
                        }

                        boundary = ExtractVertices(site, metersPerUnit);
                        tr.Commit();
                    }

                    // Fewer than three vertices cannot enclose an area, so the sweep is never
                    // started for such a boundary.
                    if (boundary.Count < 3)
                    {
                        ed.WriteMessage("\nLEAFCAPACITYITERATE: boundary polyline has fewer than 3 vertices.");
                        return;
                    }

                    // A new settings object supplies the module defaults (1.0 m, 2.1 m, 0.02 m,
                    // 600 W). The module prompts below show these values as their defaults.
                    CapacityIterationSettings settings = new CapacityIterationSettings();

                    // Each prompt helper returns false only on Cancel, so every cancel here ends
                    // the command before any enumeration runs.
                    if (!PromptModuleSpec(ed, settings))
                    {
                        return;
                    }

                    if (!PromptGcrSweep(ed, settings))
                    {
                        return;
                    }

                    if (!PromptTiltSweep(ed, settings))
                    {
                        return;
                    }

                    // The prompt rejects zero and negative values. Values above
                    // AbsoluteMaxScenarios are still accepted here and are rejected later by
                    // RunIteration. For example, entering 150 reports "MaxScenarios 150 exceeds
                    // engine cap 100."
                    PromptIntegerOptions pio = new PromptIntegerOptions(
                        message: $"\nMax scenarios <{DefaultMaxScenarios}>: ")
                    {
                        DefaultValue = DefaultMaxScenarios,
                        AllowNone = true,
                        AllowZero = false,
                        AllowNegative = false,
                    };
                    PromptIntegerResult pir = ed.GetInteger(pio);
                    if (pir.Status == PromptStatus.Cancel)
                    {
                        return;
                    }

                    // An empty Enter (None) on this AllowNone prompt falls back to the default cap
                    // of 100.
                    settings.MaxScenarios = (pir.Status == PromptStatus.None)
                        ? DefaultMaxScenarios
                        : pir.Value;

                    // RunIteration does not throw for bad arguments. It returns Success false with
                    // a message, and that message is shown and tracked as Failed below.
                    CapacityIterationOutcome outcome = RunIteration(boundary, settings);
                    if (!outcome.Success)
                    {
                        ed.WriteMessage($"\nLEAFCAPACITYITERATE: {outcome.ErrorMessage}");
                        Telemetry.TrackEvent("LEAFCAPACITYITERATE", new Dictionary<string, string>
                        {
                            ["command_status"] = "Failed",
                        });
                        return;
                    }

                    // Results are reported first, and the CSV path prompt comes after, so the user
                    // has seen the summary before deciding whether to export.
                    ReportResults(ed, outcome.Results, settings);
                    OfferCsvExport(doc, ed, outcome.Results, settings);

                    // The success event records how many scenarios the enumeration returned.
                    Telemetry.TrackEvent("LEAFCAPACITYITERATE", new Dictionary<string, string>
                    {
                        ["command_status"] = "Succeeded",
                        ["count_scenarios"] = outcome.Results.Count.ToString(),
                    });
                }
                catch (System.Exception ex)
                {
                    ed.WriteMessage($"\nLEAFCAPACITYITERATE error: {ex.Message}");
                    Telemetry.TrackEvent("LEAFCAPACITYITERATE", new Dictionary<string, string>
                    {
                        ["command_status"] = "Failed",
                    });
                }
            }
        }

        /// <summary>
        /// Pure runner — builds the TrackerModuleSpec + CapacityRanges from the
        /// settings struct, then enumerates.
        /// </summary>
        public static CapacityIterationOutcome RunIteration(
            IReadOnlyList<(double X, double Y)> boundary,
            CapacityIterationSettings settings)
        {
            // These checks come before any engine call, so a bad input gives a failed outcome with
            // an empty Results list instead of an exception.
            if (boundary == null)
            {
                return Failure("boundary is null");
            }

            if (settings == null)
            {
                return Failure("settings is null");
            }

            // The interactive prompt already blocks values below 1. This check covers direct
            // callers and settings rebuilt through Decode.
            if (settings.MaxScenarios < 1)
            {
                return Failure($"MaxScenarios must be >= 1, got {settings.MaxScenarios}.");
            }

            // Because AbsoluteMaxScenarios equals DefaultMaxScenarios (both 100), any cap above
            // the default is refused here.
            if (settings.MaxScenarios > AbsoluteMaxScenarios)
            {
                return Failure($"MaxScenarios {settings.MaxScenarios} exceeds engine cap {AbsoluteMaxScenarios}.");
            }

            try
            {
                // Only the four module fields held by the settings are copied. Any other
                // TrackerModuleSpec members keep whatever values their declaration gives them.
                TrackerModuleSpec spec = new TrackerModuleSpec
                {
                    AlongAxisM = settings.ModuleAlongAxisM,
                    CrossAxisM = settings.ModuleCrossAxisM,
                    GapM = settings.ModuleGapM,
                    PmaxW = settings.ModulePmaxW,
                };

                // The GCR and tilt ranges are passed through exactly as the user entered them.
                // This method does not check their order or bounds.
                CapacityRange gcr = new CapacityRange(
                    minValue: settings.GcrMinValue,
                    maxValue: settings.GcrMaxValue,
                    count: settings.GcrCount);
                CapacityRange tilt = new CapacityRange(
                    minValue: settings.TiltMinDeg,
                    maxValue: settings.TiltMaxDeg,
                    count: settings.TiltCount);

                // The list is returned in the order Enumerate produces it. ReportResults and the
                // CSV writer both keep that order.
                List<ScenarioResult> results = CapacityIterationCalculator.Enumerate(
                    boundary, spec, gcr, tilt, settings.MaxScenarios);

                return new CapacityIterationOutcome
                {
                    Success = true,
                    Results = results,
                };
            }
            catch (ArgumentNullException ex)
            {
                // ArgumentNullException must be caught before ArgumentException because it derives
                // from it. Both become the same kind of failure. Any other exception type
                // propagates to the caller.
                return Failure(ex.Message);
            }
            catch (ArgumentException ex)
            {
                return Failure(ex.Message);
            }
        }

        /// <summary>
        /// A failure always carries an empty, non-null Results list, so callers can read
        /// Results.Count without a null check.
        /// </summary>
        private static CapacityIterationOutcome Failure(string message)
        {
            return new CapacityIterationOutcome
            {
                Success = false,
                ErrorMessage = message,
                Results = new List<ScenarioResult>(),
            };
        }

        /// <summary>
        /// Encode the capacity-iteration settings to a single deterministic
        /// comma-separated line. Schema:
        ///   {EncodeHeader},{gcrMin},{gcrMax},{gcrCount},{tiltMin},{tiltMax},{tiltCount},
        ///   {maxScenarios},{moduleAlongAxisM},{moduleCrossAxisM},{moduleGapM},{modulePmaxW}
        /// </summary>
        public static string Encode(CapacityIterationSettings settings)
        {
            // Encode throws on null, while RunIteration returns a failure outcome instead. Encode
            // and Decode are used as strict converters.
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            // Invariant culture keeps the decimal point a period, so no field can contain a comma
            // and break the comma split in Decode.
            CultureInfo inv = CultureInfo.InvariantCulture;

            // The field order here is the schema that Decode reads by index: header, then eleven
            // values. With the prompt defaults, the line reads
            // leaf-capacity-iteration-v1,0.3,0.5,5,20,50,2,100,1,2.1,0.02,600, because "R" prints
            // 50.0 as 50.
            string[] parts = new string[]
            {
                EncodeHeader,
                settings.GcrMinValue.ToString("R", inv),
                settings.GcrMaxValue.ToString("R", inv),
                settings.GcrCount.ToString(inv),
                settings.TiltMinDeg.ToString("R", inv),
                settings.TiltMaxDeg.ToString("R", inv),
                settings.TiltCount.ToString(inv),
                settings.MaxScenarios.ToString(inv),
                settings.ModuleAlongAxisM.ToString("R", inv),
                settings.ModuleCrossAxisM.ToString("R", inv),
                settings.ModuleGapM.ToString("R", inv),
                settings.ModulePmaxW.ToString("R", inv),
            };

            return string.Join(",", parts);
        }

        /// <summary>
        /// Decode an encoded-settings line back into a settings struct. Inverse
        /// of Encode. Throws FormatException on a malformed / wrong-type header.
        /// </summary>
        public static CapacityIterationSettings Decode(string encoded)
        {
            if (encoded == null)
            {
                throw new ArgumentNullException(nameof(encoded));
            }

            // StringSplitOptions.None keeps empty fields. A line with a trailing comma therefore
            // has 13 parts and is rejected by the count check.
            string[] parts = encoded.Split(new[] { ',' }, StringSplitOptions.None);
            // Both the field count and the exact header must match. A line from a different
            // command or schema version is refused before any number is parsed.
            if (parts.Length != 12 || parts[0] != EncodeHeader)
            {
                throw new FormatException(
                    $"Encoded settings must have 12 fields starting with '{EncodeHeader}'; " +
                    $"got {parts.Length} fields, header='{(parts.Length > 0 ? parts[0] : "")}'.");
            }

            CultureInfo inv = CultureInfo.InvariantCulture;

            // Parsing uses the same invariant culture as Encode, and "R" round-trips doubles, so
            // Decode(Encode(s)) gives the same values. A non-numeric field throws FormatException
            // from Parse.
            return new CapacityIterationSettings
            {
                GcrMinValue = double.Parse(parts[1], inv),
                GcrMaxValue = double.Parse(parts[2], inv),
                GcrCount = int.Parse(parts[3], inv),
                TiltMinDeg = double.Parse(parts[4], inv),
                TiltMaxDeg = double.Parse(parts[5], inv),
                TiltCount = int.Parse(parts[6], inv),
                MaxScenarios = int.Parse(parts[7], inv),
                ModuleAlongAxisM = double.Parse(parts[8], inv),
                ModuleCrossAxisM = double.Parse(parts[9], inv),
                ModuleGapM = double.Parse(parts[10], inv),
                ModulePmaxW = double.Parse(parts[11], inv),
            };
        }

        private static double PromptUnits(Editor ed)
        {
            // The false argument is passed through unchanged to the shared units prompt. The
            // command's only check on the result is for NaN.
            return TerrainUnitsPrompt.PromptMetersPerDrawingUnit(ed, false);
        }

        /// <summary>
        /// Prompt for the module spec: cross-axis (m), along-axis (m), gap (m),
        /// rated Pmax (W). Each prompt defaults to the current settings value.
        /// </summary>
        private static bool PromptModuleSpec(Editor ed, CapacityIterationSettings settings)
        {
            // Each answer is stored in settings as soon as it is accepted. A cancel partway
            // through leaves the earlier module fields already updated.
            if (!TryPromptDouble(ed,
                    message: $"\nModule cross-axis dimension (m) <{settings.ModuleCrossAxisM:F3}>: ",
                    defaultValue: settings.ModuleCrossAxisM,
                    allowZero: false,
                    allowNeg: false,
                    out double crossAxis))
            {
                return false;
            }

            settings.ModuleCrossAxisM = crossAxis;

            if (!TryPromptDouble(ed,
                    message: $"\nModule along-axis dimension (m) <{settings.ModuleAlongAxisM:F3}>: ",
                    defaultValue: settings.ModuleAlongAxisM,
                    allowZero: false,
                    allowNeg: false,
                    out double alongAxis))
            {
                return false;
            }

            settings.ModuleAlongAxisM = alongAxis;

            // Only the gap allows zero. Cross-axis, along-axis and Pmax must all be strictly
            // positive at the prompt.
            if (!TryPromptDouble(ed,
                    message: $"\nModule frame gap (m) <{settings.ModuleGapM:F3}>: ",
                    defaultValue: settings.ModuleGapM,
                    allowZero: true, // zero gap is valid (frames flush-stacked)
                    allowNeg: false,
                    out double gap))
            {
                return false;
            }

            settings.ModuleGapM = gap;

            if (!TryPromptDouble(ed,
                    message: $"\nModule Pmax (W) <{settings.ModulePmaxW:F1}>: ",
                    defaultValue: settings.ModulePmaxW,
                    allowZero: false,
                    allowNeg: false,
                    out double pmax))
            {
                return false;
            }

            settings.ModulePmaxW = pmax;
            return true;
        }

        /// <summary>
        /// Prompt for the GCR range: inclusive min, inclusive max, step count.
        /// </summary>
        private static bool PromptGcrSweep(Editor ed, CapacityIterationSettings settings)
        {
            // The prompt enforces only that the value is positive. The (0, 1] range shown in the
            // message is not checked in this method.
            if (!TryPromptDouble(ed,
                    message: "\nGCR min (0, 1] <0.30>: ",
                    defaultValue: 0.30,
                    allowZero: false,
                    allowNeg: false,
                    out double gMin))
            {
                return false;
            }

            if (!TryPromptDouble(ed,
                    message: "\nGCR max (0, 1] <0.50>: ",
                    defaultValue: 0.50,
                    allowZero: false,
                    allowNeg: false,
                    out double gMax))
            {
                return false;
            }

            // The step count goes through TryPromptInt, which rejects zero and negatives, so the
            // count is always at least 1 when it comes from the prompt.
            if (!TryPromptInt(ed,
                    message: "\nGCR step count <5>: ",
                    defaultValue: 5,
                    out int gCount))
            {
                return false;
            }

            // The settings are written only after all three GCR answers are accepted. A cancel on
            // any of them leaves the GCR fields unchanged.
            settings.GcrMinValue = gMin;
            settings.GcrMaxValue = gMax;
            settings.GcrCount = gCount;
            return true;
        }

        /// <summary>
        /// Prompt for the tilt range: inclusive min, inclusive max, step count.
        /// Defaults are 20 -> 50 deg in 2 steps.
        /// </summary>
        private static bool PromptTiltSweep(Editor ed, CapacityIterationSettings settings)
        {
            // Nothing here checks that tilt min is at most tilt max. The values are stored exactly
            // as entered.
            if (!TryPromptDouble(ed,
                    message: $"\nTilt min (deg) <20.0>: ",
                    defaultValue: 20.0,
                    allowZero: true, // 0 deg = horizontal rows, valid
                    allowNeg: false,
                    out double tMin))
            {
                return false;
            }

            if (!TryPromptDouble(ed,
                    message: $"\nTilt max (deg) <50.0>: ",
                    defaultValue: 50.0,
                    allowZero: true,
                    allowNeg: false,
                    out double tMax))
            {
                return false;
            }

            if (!TryPromptInt(ed,
                    message: "\nTilt step count <2>: ",
                    defaultValue: 2,
                    out int tCount))
            {
                return false;
            }

            // As with GCR, the tilt fields are only assigned once all three prompts have
            // succeeded.
            settings.TiltMinDeg = tMin;
            settings.TiltMaxDeg = tMax;
            settings.TiltCount = tCount;
            return true;
        }

        /// <summary>
        /// This helper reports only whether the user cancelled. Zero and negative limits are
        /// enforced by the editor prompt itself through the allowZero and allowNeg flags.
        /// </summary>
        private static bool TryPromptDouble(Editor ed, string message, double defaultValue,
            bool allowZero, bool allowNeg, out double value)
        {
            PromptDoubleOptions pdo = new PromptDoubleOptions(message)
            {
                DefaultValue = defaultValue,
                AllowNone = true,
                AllowZero = allowZero,
                AllowNegative = allowNeg,
            };

            PromptDoubleResult pdr = ed.GetDouble(pdo);
            if (pdr.Status == PromptStatus.Cancel)
            {
                // On cancel, the out value must still be set. It is given a placeholder 0.0 that
                // every caller ignores, because they return as soon as false comes back.
                value = 0.0;
                return false;
            }

            // An empty Enter (None) on an AllowNone prompt is taken as the default, the same
            // convention as the integer prompt.
            value = pdr.Status == PromptStatus.None ? defaultValue : pdr.Value;
            return true;
        }

        /// <summary>
        /// Integer prompts always refuse zero and negatives. This is why the GCR and tilt counts,
        /// and the scenario cap, are never below 1 when they are entered interactively.
        /// </summary>
        private static bool TryPromptInt(Editor ed, string message, int defaultValue, out int value)
        {
            PromptIntegerOptions pio = new PromptIntegerOptions(message)
            {
                DefaultValue = defaultValue,
                AllowNone = true,
                AllowZero = false,
                AllowNegative = false,
            };

            PromptIntegerResult pir = ed.GetInteger(pio);
            if (pir.Status == PromptStatus.Cancel)
            {
                value = 0;
                return false;
            }

            // An empty Enter returns the given default, so pressing Enter at "GCR step count <5>"
            // yields 5.
            value = pir.Status == PromptStatus.None ? defaultValue : pir.Value;
            return true;
        }

        /// <summary>
        /// Only vertex positions are read, so arc bulges and elevation are not represented. Each
        /// coordinate is scaled to meters. For example, a vertex at (1000, 500) with 0.3048 m per
        /// unit becomes (304.8, 152.4).
        /// </summary>
        internal static List<(double X, double Y)> ExtractVertices(Polyline pl, double metersPerUnit)
        {
            // Capacity is preset to the vertex count because exactly one point is added per
            // vertex.
            List<(double X, double Y)> result = new List<(double X, double Y)>(pl.NumberOfVertices);
            for (int i = 0; i < pl.NumberOfVertices; i++)
            {
                Point2d pt = pl.GetPoint2dAt(i);
                result.Add((pt.X * metersPerUnit, pt.Y * metersPerUnit));
            }
            return result;
        }

        /// <summary>
        /// Write a compact summary of the top 10 scenarios inline, including the
        /// per-scenario tilt + acres columns.
        /// </summary>
        private static void ReportResults(Editor ed, IReadOnlyList<ScenarioResult> results,
            CapacityIterationSettings settings)
        {
            // The sweep lines echo the settings as entered, not what the engine actually produced.
            ed.WriteMessage("\nLEAFCAPACITYITERATE - Capacity Iteration Results:");
            ed.WriteMessage($"\n  GCR sweep : [{settings.GcrMinValue:F3}, {settings.GcrMaxValue:F3}] x {settings.GcrCount} steps");
            ed.WriteMessage($"\n  Tilt sweep: [{settings.TiltMinDeg:F1}, {settings.TiltMaxDeg:F1}] deg x {settings.TiltCount} steps");
            // The "sorted by DC kWp descending" text describes the order as returned. This method
            // does not sort the list.
            ed.WriteMessage($"\n  {results.Count} scenario(s); sorted by DC kWp descending.");

            // At most ten rows are printed. For example, 37 results print the first 10, and 4
            // results print all 4.
            int preview = Math.Min(10, results.Count);
            ed.WriteMessage($"\n  Top scenarios:");
            ed.WriteMessage("\n    GCR    Tilt    Pitch    Rows  Modules    DC_kWp    Acres");
            for (int i = 0; i < preview; i++)
            {
                ScenarioResult r = results[i];
                // Invariant culture and fixed widths keep the columns aligned under the header row
                // regardless of the user's locale.
                ed.WriteMessage(string.Format(CultureInfo.InvariantCulture,
                    "\n    {0:F3}  {1,5:F1}  {2,7:F3}  {3,4}  {4,7}  {5,8:F2}  {6,7:F4}",
                    r.GcrTarget, r.TiltDeg, r.PitchM, r.RowCount,
                    r.ModuleCount, r.DcKwp, r.AcresUsed));
            }
        }

        /// <summary>
        /// CSV export defaults to {drawing-dir}/{drawing-name}_capacity_iteration.csv
        /// (or Documents/capacity_iteration.csv for an unsaved drawing); user can
        /// override at the prompt. Empty input skips export.
        /// </summary>
        private static void OfferCsvExport(Document doc, Editor ed,
            IReadOnlyList<ScenarioResult> results, CapacityIterationSettings settings)
        {
            // For an unsaved drawing, Filename is blank and the file goes to the user's Documents
            // folder. A drawing saved as site.dwg instead defaults to site_capacity_iteration.csv
            // in the same folder.
            string defaultCsvPath = string.IsNullOrWhiteSpace(doc.Database.Filename)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                               "capacity_iteration.csv")
                : Path.Combine(Path.GetDirectoryName(doc.Database.Filename) ?? ".",
                               Path.GetFileNameWithoutExtension(doc.Database.Filename) +
                               "_capacity_iteration.csv");

            // AllowSpaces is set so that paths containing spaces can be typed without ending the
            // input early.
            PromptStringOptions pso = new PromptStringOptions(
                $"\nCSV output path (blank = skip) <{defaultCsvPath}>: ")
            {
                AllowSpaces = true,
                DefaultValue = defaultCsvPath,
            };
            PromptResult pr = ed.GetString(pso);
            if (pr.Status == PromptStatus.Cancel)
            {
                return;
            }

            // Cancel returns without writing. An Error status falls back to the default path.
            // Otherwise the typed text is trimmed, and an all-blank answer skips the export.
            string csvPath = (pr.Status == PromptStatus.Error) ? defaultCsvPath : (pr.StringResult ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(csvPath))
            {
                ed.WriteMessage("\n  (CSV export skipped.)");
                return;
            }

            // Write failures are reported on the command line and do not reach the command's outer
            // catch. The outer catch would mark the whole run as Failed after the results had
            // already been shown.
            try
            {
                WriteCapacityCsv(csvPath, results, settings);
                ed.WriteMessage($"\n  Capacity iteration CSV written to {csvPath}");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage($"\n  CSV export failed: {ex.Message}");
            }
        }

        internal static void WriteCapacityCsv(string csvPath, IReadOnlyList<ScenarioResult> results,
            CapacityIterationSettings settings)
        {
            // A bare file name has no directory part, so the file is written to the process's
            // current directory and nothing is created.
            string? dir = Path.GetDirectoryName(csvPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The whole file is built in memory and written with a single call, so a formatting
            // error happens before anything touches the disk.
            StringBuilder sb = new StringBuilder();
            // Header: provenance comment lines + the column header row.
            sb.AppendLine("# LEAFCAPACITYITERATE capacity iteration sweep");
            // The provenance line starts with "#", so a CSV reader must skip comment lines before
            // it reaches the column header.
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                "# GCR=[{0},{1}]x{2}; Tilt=[{3},{4}]x{5}; PmaxW={6}; CrossAxisM={7}",
                settings.GcrMinValue, settings.GcrMaxValue, settings.GcrCount,
                settings.TiltMinDeg, settings.TiltMaxDeg, settings.TiltCount,
                settings.ModulePmaxW, settings.ModuleCrossAxisM));
            sb.AppendLine("gcr,tilt_deg,pitch_m,row_count,module_count,dc_kwp,acres_used");
            foreach (ScenarioResult r in results)
            {
                // Fixed decimal counts and invariant culture keep every value free of commas. This
                // means each row always has seven fields matching the header.
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "{0:F4},{1:F4},{2:F6},{3},{4},{5:F6},{6:F6}",
                    r.GcrTarget, r.TiltDeg, r.PitchM, r.RowCount, r.ModuleCount, r.DcKwp, r.AcresUsed));
            }

            // WriteAllText replaces any existing file at the path, and Encoding.UTF8 writes a
            // byte-order mark at the start.
            File.WriteAllText(csvPath, sb.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Pure-logic settings struct for the capacity-iteration command; can be
        /// encoded/decoded via a single comma-separated line.
        /// </summary>
        public sealed class CapacityIterationSettings
        {
            /// <summary>
            /// The GCR and tilt fields start at zero and count until the sweep prompts or Decode
            /// fill them in.
            /// </summary>
            public double GcrMinValue { get; set; }
            public double GcrMaxValue { get; set; }
            public int GcrCount { get; set; }
            public double TiltMinDeg { get; set; }
            public double TiltMaxDeg { get; set; }
            public int TiltCount { get; set; }
            /// <summary>
            /// The cap starts at DefaultMaxScenarios, so a settings object created directly is
            /// within the cap RunIteration allows.
            /// </summary>
            public int MaxScenarios { get; set; } = DefaultMaxScenarios;

            // Module spec defaults.
            public double ModuleAlongAxisM { get; set; } = 1.0;
            /// <summary>
            /// These module defaults are the values shown in the module prompts, and they are used
            /// when the user just presses Enter.
            /// </summary>
            public double ModuleCrossAxisM { get; set; } = 2.1;
            public double ModuleGapM { get; set; } = 0.02;       // frame gap (~20 mm)
            public double ModulePmaxW { get; set; } = 600.0;
        }

        /// <summary>
        /// Result object for capacity-iteration (success/failure + scenarios).
        /// </summary>
        public sealed class CapacityIterationOutcome
        {
            /// <summary>
            /// When Success is false, ErrorMessage holds the reason. Results is left empty rather
            /// than null when the outcome comes from Failure.
            /// </summary>
            public bool Success { get; set; }
            public string? ErrorMessage { get; set; }
            /// <summary>
            /// On success this is the list Enumerate returned. The command uses its Count for the
            /// telemetry and for the report.
            /// </summary>
            public List<ScenarioResult> Results { get; set; }
        }
    }
}
