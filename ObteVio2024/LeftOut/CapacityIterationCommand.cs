/*
 * Runs a solar-layout capacity sweep from inside AutoCAD. The LEAFCAPACITYITERATE command asks for
 * a drawing-unit scale, a boundary polyline, module dimensions, GCR and tilt ranges and a scenario
 * cap, then hands them to RunIteration. RunIteration is the only step that calls
 * CapacityIterationCalculator.Enumerate: it checks the cap, builds the module spec and both
 * CapacityRange values, and turns argument errors into a CapacityIterationOutcome instead of
 * throwing. On success the command prints up to ten scenarios and may write them all to CSV
 * through WriteCapacityCsv. One settings object is filled by the prompt helpers in turn and read
 * by each later step, and Encode and Decode convert it to and from a single comma-separated line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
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
    /// AutoCAD command wrapper: <c>LEAFCAPACITYITERATE</c>. Wraps the pure C#
    /// capacity-iteration helper (<see cref="CapacityIterationCalculator"/>)
    /// and exposes it through the AutoCAD command line. Sweeps GCR across a
    /// target envelope and tilt across a range for a site-boundary polyline,
    /// prints the scenarios sorted by DC capacity descending and optionally
    /// writes them to a CSV file.
    ///
    /// <para>
    /// This entry point ships:
    /// <list type="bullet">
    ///   <item>Command registration + CLI prompts (boundary, module
    ///         dims, GCR/tilt range).</item>
    ///   <item>Pure-C# calls into
    ///         <see cref="CapacityIterationCalculator.Enumerate"/>.</item>
    ///   <item>Telemetry for the command outcome.</item>
    /// </list>
    /// </para>
    /// </summary>
    public class CapacityIterationCommand
    {
        // Default gates.
        internal const double GcrMin = 1e-6;
        internal const double GcrMaxAllowed = 1.0;
        /// <summary>
        /// Used both as the prompt default and as the settings default. It equals
        /// AbsoluteMaxScenarios, so pressing Enter requests the largest count RunIteration accepts.
        /// </summary>
        internal const int DefaultMaxScenarios = 100;
        /// <summary>
        /// Upper bound checked in RunIteration. A request of 150 is not clamped; it fails there
        /// with an error outcome.
        /// </summary>
        internal const int AbsoluteMaxScenarios = 100;

        /// <summary>
        /// Written into field 0 of every encoded line. Decode rejects any line whose first field
        /// differs, so changing this value stops earlier encoded lines from decoding.
        /// </summary>
        private const string EncodeHeader = "leaf-capacity-iteration-v1";

        /// <summary>
        /// Command settings captured from the prompt session. Encodable
        /// to a deterministic comma-separated single line so the test
        /// suite can verify round-trip without spinning up a live
        /// AutoCAD host.
        /// </summary>
        public sealed class CapacityIterationSettings
        {
            /// <summary>
            /// Filled by PromptGcrSweep and PromptTiltSweep. These six sweep values stay at zero
            /// unless set, because they have no initializers.
            /// </summary>
            public double GcrMinValue { get; set; }
            public double GcrMaxValue { get; set; }
            public int GcrCount { get; set; }
            public double TiltMinDeg { get; set; }
            public double TiltMaxDeg { get; set; }
            public int TiltCount { get; set; }
            public int MaxScenarios { get; set; } = DefaultMaxScenarios;
            /// <summary>
            /// PromptModuleSpec shows each current value as the prompt default, so these initial
            /// values are what Enter accepts.
            /// </summary>
            public double ModuleAlongAxisM { get; set; } = 1.0;
            public double ModuleCrossAxisM { get; set; } = 2.1;
            public double ModuleGapM { get; set; } = 0.02;
            public double ModulePmaxW { get; set; } = 600.0;
        }

        /// <summary>
        /// Wrapper outcome for the no-bindings shim. Lets tests assert
        /// success / failure paths without a live AutoCAD host.
        /// </summary>
        public sealed class CapacityIterationOutcome
        {
            public bool Success { get; set; }
            public string ErrorMessage { get; set; }
            /// <summary>
            /// Never null when built by RunIteration or Failure, because failure outcomes carry an
            /// empty list, so callers can read Count directly.
            /// </summary>
            public List<ScenarioResult> Results { get; set; }
        }

        /// <summary>
        /// Primary AutoCAD command.
        /// </summary>
        [CommandMethod("LEAFCAPACITYITERATE")]
        public void LeafCapacityIterateCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            // The scope wraps the whole command. Cancelling at any prompt returns without a
            // TrackEvent call, so only run failures, exceptions and successes emit a
            // command_status event.
            using (Telemetry.BeginCommandScope("LEAFCAPACITYITERATE"))
            {
                try
                {
                    // 1. Boundary polyline pick.
                    double metersPerUnit = PromptUnits(ed);
                    // A NaN from the units prompt ends the command before any entity is picked.
                    if (double.IsNaN(metersPerUnit)) { return; }

                    PromptEntityOptions peoBoundary = new PromptEntityOptions("\nPick site-boundary polyline: ");
                    peoBoundary.SetRejectMessage("\nMust be a polyline.");
                    // With exactMatch set to false, classes derived from Polyline are accepted as
                    // well.
                    peoBoundary.AddAllowedClass(typeof(Polyline), false);
                    PromptEntityResult perBoundary = ed.GetEntity(peoBoundary);
                    if (perBoundary.Status != PromptStatus.OK) { return; }

                    List<(double X, double Y)> boundary;
                    using (Transaction tr0 = db.TransactionManager.StartTransaction())
                    {
                        // The as cast and null check back up the pick filter. The entity is only
                        // read, so the transaction is committed on both paths just to close it.
                        Polyline pl = tr0.GetObject(perBoundary.ObjectId, OpenMode.ForRead) as Polyline;
                        if (pl == null)
                        {
                            ed.WriteMessage("\nLEAFCAPACITYITERATE: selected entity is not a polyline.");
                            tr0.Commit();
                            return;
                        }
                        // Vertices are scaled to meters while the polyline is still open; after
                        // the commit only the tuple list is used.
                        boundary = ExtractVertices(pl, metersPerUnit);
                        tr0.Commit();
                    }
                    // Three points is the fewest that can enclose an area. Whether the polyline is
                    // closed is not checked; the vertex list is passed on as is.
                    if (boundary.Count < 3)
                    {
                        ed.WriteMessage("\nLEAFCAPACITYITERATE: boundary polyline has fewer than 3 vertices.");
                        return;
                    }

                    // 2. Module spec prompts.
                    CapacityIterationSettings settings = new CapacityIterationSettings();
                    // Each prompt helper returns false only on Cancel, which ends the command
                    // without a message. The call order (module, then GCR, then tilt) sets the
                    // order of the questions.
                    if (!PromptModuleSpec(ed, settings)) { return; }

                    // 3. GCR sweep prompts.
                    if (!PromptGcrSweep(ed, settings)) { return; }

                    // 4. Tilt sweep prompts.
                    if (!PromptTiltSweep(ed, settings)) { return; }

                    // 5. Max-scenarios prompt (default = engine cap).
                    PromptIntegerOptions pioMax = new PromptIntegerOptions($"\nMax scenarios <{DefaultMaxScenarios}>: ")
                    {
                        DefaultValue = DefaultMaxScenarios,
                    };
                    // AllowNone lets Enter produce PromptStatus.None, which is mapped to the
                    // default below. The editor refuses zero and negatives, but values above 100
                    // get through and are rejected by RunIteration.
                    pioMax.AllowNone = true;
                    pioMax.AllowZero = false;
                    pioMax.AllowNegative = false;
                    PromptIntegerResult pirMax = ed.GetInteger(pioMax);
                    if (pirMax.Status == PromptStatus.Cancel) { return; }
                    settings.MaxScenarios = pirMax.Status == PromptStatus.None ? DefaultMaxScenarios : pirMax.Value;

                    // 6. Run.
                    CapacityIterationOutcome outcome = RunIteration(boundary, settings);
                    if (!outcome.Success)
                    {
                        ed.WriteMessage("\nLEAFCAPACITYITERATE: " + outcome.ErrorMessage);
                        Telemetry.TrackEvent("LEAFCAPACITYITERATE", new Dictionary<string, string>
                        {
                            { "command_status", "Failed" },
                        });
                        return;
                    }

                    // 7. Report the scenarios.
                    ReportResults(ed, outcome.Results, settings);

                    // 8. Optional CSV export prompt.
                    OfferCsvExport(doc, ed, outcome.Results, settings);

                    Telemetry.TrackEvent("LEAFCAPACITYITERATE", new Dictionary<string, string>
                    {
                        { "command_status", "Succeeded" },
                        { "count_scenarios", outcome.Results.Count.ToString() },
                    });
                }
                catch (System.Exception ex)
                {
                    // Catches any exception not turned into an outcome, including non-argument
                    // exceptions from Enumerate. It is reported as Failed with no scenario count.
                    ed.WriteMessage("\nLEAFCAPACITYITERATE error: " + ex.Message);
                    Telemetry.TrackEvent("LEAFCAPACITYITERATE", new Dictionary<string, string>
                    {
                        { "command_status", "Failed" },
                    });
                }
            }
        }

        /// <summary>
        /// AutoCAD-agnostic no-bindings shim. Validates inputs, builds
        /// the capacity-iteration request, runs it through
        /// <see cref="CapacityIterationCalculator"/>. Returns a
        /// <see cref="CapacityIterationOutcome"/> for the AutoCAD command
        /// to display. Unit tests bypass the live editor by calling
        /// this directly.
        /// </summary>
        /// <param name="boundary">Site-boundary polygon in PCS meters.</param>
        /// <param name="settings">Sweep + module settings.</param>
        public static CapacityIterationOutcome RunIteration(
            IReadOnlyList<(double X, double Y)> boundary,
            CapacityIterationSettings settings)
        {
            // Null inputs return a failure outcome instead of throwing, so every input error is
            // reported the same way.
            if (boundary == null) { return Failure("boundary is null"); }
            if (settings == null) { return Failure("settings is null"); }
            // The accepted range is 1 to AbsoluteMaxScenarios. For example, 0 fails with the ">=
            // 1" message and 101 with the engine-cap message, and neither reaches Enumerate.
            if (settings.MaxScenarios < 1)
            {
                return Failure(
                    $"MaxScenarios must be >= 1, got {settings.MaxScenarios}.");
            }
            if (settings.MaxScenarios > AbsoluteMaxScenarios)
            {
                return Failure(
                    $"MaxScenarios {settings.MaxScenarios} exceeds engine cap {AbsoluteMaxScenarios}.");
            }

            try
            {
                // Only four module fields are set here; any other TrackerModuleSpec members keep
                // their type defaults.
                TrackerModuleSpec module = new TrackerModuleSpec
                {
                    AlongAxisM = settings.ModuleAlongAxisM,
                    CrossAxisM = settings.ModuleCrossAxisM,
                    GapM = settings.ModuleGapM,
                    PmaxW = settings.ModulePmaxW,
                };

                // Min, max and count go in without checks here. Any ArgumentException raised by
                // CapacityRange or Enumerate becomes a failure outcome below.
                CapacityRange gcrRange = new CapacityRange(
                    settings.GcrMinValue,
                    settings.GcrMaxValue,
                    settings.GcrCount);
                CapacityRange tiltRange = new CapacityRange(
                    settings.TiltMinDeg,
                    settings.TiltMaxDeg,
                    settings.TiltCount);

                List<ScenarioResult> results = CapacityIterationCalculator.Enumerate(
                    boundary, module, gcrRange, tiltRange,
                    settings.MaxScenarios);

                return new CapacityIterationOutcome
                {
                    Success = true,
                    Results = results,
                };
            }
            catch (System.ArgumentNullException ex)
            {
                // This catch has to come before the ArgumentException one, because
                // ArgumentNullException derives from it. Both produce the same failure carrying
                // the exception message.
                return Failure(ex.Message);
            }
            catch (System.ArgumentException ex)
            {
                return Failure(ex.Message);
            }
        }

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
        /// Encode a settings record to a deterministic comma-separated
        /// single line. Round-trip via <see cref="Decode"/>.
        /// </summary>
        public static string Encode(CapacityIterationSettings settings)
        {
            if (settings == null) { throw new ArgumentNullException(nameof(settings)); }
            // Invariant culture keeps '.' as the decimal separator, so the ',' delimiter never
            // appears inside a value. The "R" format keeps enough digits for double.Parse to
            // return the same double.
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Decode reads fields by index in this order: header, GCR min/max/count, tilt
            // min/max/count, MaxScenarios, then the four module values, 12 fields in all.
            return string.Join(",", new[]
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
            });
        }

        /// <summary>
        /// Decode a settings record from a previously encoded line.
        /// Throws <see cref="FormatException"/> when the layout doesn't
        /// match (e.g. truncated input).
        /// </summary>
        public static CapacityIterationSettings Decode(string encoded)
        {
            if (encoded == null) { throw new ArgumentNullException(nameof(encoded)); }
            // Split always returns at least one element, so p[0] can be read in the check below.
            string[] p = encoded.Split(',');
            // Both the field count and the header must match. For example, a line cut off after
            // the tilt count has 7 fields and is rejected before any number is parsed.
            if (p.Length != 12 || p[0] != EncodeHeader)
            {
                throw new FormatException(
                    "Encoded settings must have 12 fields starting with '"
                    + EncodeHeader + "'; "
                    + $"got {p.Length} fields, header='{(p.Length > 0 ? p[0] : "")}'.");
            }
            CultureInfo inv = CultureInfo.InvariantCulture;
            // A bad number in a field that passed the layout check makes double.Parse or int.Parse
            // throw FormatException, or OverflowException for an out-of-range int.
            return new CapacityIterationSettings
            {
                GcrMinValue = double.Parse(p[1], inv),
                GcrMaxValue = double.Parse(p[2], inv),
                GcrCount = int.Parse(p[3], inv),
                TiltMinDeg = double.Parse(p[4], inv),
                TiltMaxDeg = double.Parse(p[5], inv),
                TiltCount = int.Parse(p[6], inv),
                MaxScenarios = int.Parse(p[7], inv),
                ModuleAlongAxisM = double.Parse(p[8], inv),
                ModuleCrossAxisM = double.Parse(p[9], inv),
                ModuleGapM = double.Parse(p[10], inv),
                ModulePmaxW = double.Parse(p[11], inv),
            };
        }

        private static double PromptUnits(Editor ed)
        {
            return TerrainUnitsPrompt.PromptMetersPerDrawingUnit(ed, false);
        }

        private static bool PromptModuleSpec(Editor ed, CapacityIterationSettings settings)
        {
            // Each current settings value is offered as the prompt default, so Enter keeps it.
            // Answers are written back one at a time, so cancelling partway leaves the earlier
            // answers applied.
            if (!TryPromptDouble(ed,
                $"\nModule cross-axis dimension (m) <{settings.ModuleCrossAxisM:F3}>: ",
                settings.ModuleCrossAxisM, allowZero: false, allowNeg: false, out double cross))
            {
                return false;
            }
            settings.ModuleCrossAxisM = cross;

            if (!TryPromptDouble(ed,
                $"\nModule along-axis dimension (m) <{settings.ModuleAlongAxisM:F3}>: ",
                settings.ModuleAlongAxisM, allowZero: false, allowNeg: false, out double along))
            {
                return false;
            }
            settings.ModuleAlongAxisM = along;

            // The gap is the only module value allowed to be zero; both dimensions and Pmax must
            // be positive.
            if (!TryPromptDouble(ed,
                $"\nModule frame gap (m) <{settings.ModuleGapM:F3}>: ",
                settings.ModuleGapM, allowZero: true, allowNeg: false, out double gap))
            {
                return false;
            }
            settings.ModuleGapM = gap;

            if (!TryPromptDouble(ed,
                $"\nModule Pmax (W) <{settings.ModulePmaxW:F1}>: ",
                settings.ModulePmaxW, allowZero: false, allowNeg: false, out double pmax))
            {
                return false;
            }
            settings.ModulePmaxW = pmax;
            return true;
        }

        private static bool PromptGcrSweep(Editor ed, CapacityIterationSettings settings)
        {
            // These defaults are literals, not read from settings. Zero and negatives are refused,
            // but this method applies no upper bound and does not compare min with max.
            if (!TryPromptDouble(ed,
                "\nGCR min (0, 1] <0.30>: ",
                0.30, allowZero: false, allowNeg: false, out double gMin))
            {
                return false;
            }
            if (!TryPromptDouble(ed,
                "\nGCR max (0, 1] <0.50>: ",
                0.50, allowZero: false, allowNeg: false, out double gMax))
            {
                return false;
            }
            if (!TryPromptInt(ed,
                "\nGCR step count <5>: ",
                5, out int gCnt))
            {
                return false;
            }
            // Settings are written only after all three answers are in, so a cancel leaves the GCR
            // fields unchanged.
            settings.GcrMinValue = gMin;
            settings.GcrMaxValue = gMax;
            settings.GcrCount = gCnt;
            return true;
        }

        private static bool PromptTiltSweep(Editor ed, CapacityIterationSettings settings)
        {
            // Zero tilt is allowed here, unlike the GCR values. Negatives are refused, and min is
            // not compared with max.
            if (!TryPromptDouble(ed,
                "\nTilt min (deg) <20.0>: ",
                20.0, allowZero: true, allowNeg: false, out double tMin))
            {
                return false;
            }
            if (!TryPromptDouble(ed,
                "\nTilt max (deg) <50.0>: ",
                50.0, allowZero: true, allowNeg: false, out double tMax))
            {
                return false;
            }
            if (!TryPromptInt(ed,
                "\nTilt step count <2>: ",
                2, out int tCnt))
            {
                return false;
            }
            settings.TiltMinDeg = tMin;
            settings.TiltMaxDeg = tMax;
            settings.TiltCount = tCnt;
            return true;
        }

        private static bool TryPromptDouble(
            Editor ed,
            string message,
            double defaultValue,
            bool allowZero,
            bool allowNeg,
            out double value)
        {
            PromptDoubleOptions pdo = new PromptDoubleOptions(message)
            {
                DefaultValue = defaultValue,
            };
            pdo.AllowNone = true;
            pdo.AllowZero = allowZero;
            pdo.AllowNegative = allowNeg;
            PromptDoubleResult pdr = ed.GetDouble(pdo);
            // Cancel returns false with value 0. None (a plain Enter, enabled by AllowNone)
            // returns the default, and any other status takes pdr.Value.
            if (pdr.Status == PromptStatus.Cancel) { value = 0.0; return false; }
            value = pdr.Status == PromptStatus.None ? defaultValue : pdr.Value;
            return true;
        }

        private static bool TryPromptInt(
            Editor ed,
            string message,
            int defaultValue,
            out int value)
        {
            PromptIntegerOptions pio = new PromptIntegerOptions(message)
            {
                DefaultValue = defaultValue,
            };
            pio.AllowNone = true;
            // The editor refuses zero and negative counts; Enter gives the default.
            pio.AllowZero = false;
            pio.AllowNegative = false;
            PromptIntegerResult pir = ed.GetInteger(pio);
            if (pir.Status == PromptStatus.Cancel) { value = 0; return false; }
            value = pir.Status == PromptStatus.None ? defaultValue : pir.Value;
            return true;
        }

        internal static List<(double X, double Y)> ExtractVertices(Polyline pl, double metersPerUnit)
        {
            // The list capacity is set to the vertex count so it never has to grow while filling.
            List<(double X, double Y)> verts = new List<(double X, double Y)>(pl.NumberOfVertices);
            for (int i = 0; i < pl.NumberOfVertices; i++)
            {
                Point2d p = pl.GetPoint2dAt(i);
                // Only vertex positions are read, so bulges are ignored and each edge is a
                // straight chord. With 0.3048 m per unit, a vertex at (100, 50) becomes (30.48,
                // 15.24).
                verts.Add((p.X * metersPerUnit, p.Y * metersPerUnit));
            }
            return verts;
        }

        private static void ReportResults(
            Editor ed,
            IReadOnlyList<ScenarioResult> results,
            CapacityIterationSettings settings)
        {
            ed.WriteMessage("\nLEAFCAPACITYITERATE - Capacity Iteration Results:");
            ed.WriteMessage(
                $"\n  GCR sweep : [{settings.GcrMinValue:F3}, {settings.GcrMaxValue:F3}] x {settings.GcrCount} steps");
            ed.WriteMessage(
                $"\n  Tilt sweep: [{settings.TiltMinDeg:F1}, {settings.TiltMaxDeg:F1}] deg x {settings.TiltCount} steps");
            // This method does not sort; the stated order is whatever order Enumerate returned.
            ed.WriteMessage($"\n  {results.Count} scenario(s); sorted by DC kWp descending.");

            // At most ten rows are printed: 3 scenarios print 3 rows, 100 scenarios print 10.
            int topN = Math.Min(10, results.Count);
            ed.WriteMessage("\n  Top scenarios:");
            ed.WriteMessage("\n    GCR    Tilt    Pitch    Rows  Modules    DC_kWp    Acres");
            for (int i = 0; i < topN; i++)
            {
                ScenarioResult r = results[i];
                // Invariant culture and fixed widths keep the columns aligned under the header
                // regardless of the user's locale.
                ed.WriteMessage(
                    string.Format(CultureInfo.InvariantCulture,
                        "\n    {0:F3}  {1,5:F1}  {2,7:F3}  {3,4}  {4,7}  {5,8:F2}  {6,7:F4}",
                        r.GcrTarget, r.TiltDeg, r.PitchM,
                        r.RowCount, r.ModuleCount, r.DcKwp, r.AcresUsed));
            }
        }

        private static void OfferCsvExport(
            Document doc,
            Editor ed,
            IReadOnlyList<ScenarioResult> results,
            CapacityIterationSettings settings)
        {
            // An unsaved drawing has no Filename, so the default goes to the user's Documents
            // folder. Otherwise a drawing named site.dwg suggests site_capacity_iteration.csv in
            // the same folder.
            string suggestedPath = string.IsNullOrWhiteSpace(doc.Database.Filename)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "capacity_iteration.csv")
                : Path.Combine(
                    Path.GetDirectoryName(doc.Database.Filename) ?? ".",
                    Path.GetFileNameWithoutExtension(doc.Database.Filename) + "_capacity_iteration.csv");
            PromptStringOptions pso = new PromptStringOptions($"\nCSV output path (blank = skip) <{suggestedPath}>: ")
            {
                AllowSpaces = true,
                DefaultValue = suggestedPath,
            };
            PromptResult psr = ed.GetString(pso);
            if (psr.Status == PromptStatus.Cancel) { return; }
            // None falls back to the suggested path. An OK answer is trimmed, and a blank result
            // skips the export below.
            string csvPath = (psr.Status == PromptStatus.None) ? suggestedPath : (psr.StringResult ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(csvPath))
            {
                ed.WriteMessage("\n  (CSV export skipped.)");
                return;
            }
            // Any exception from writing, such as a bad path or denied access, is printed and not
            // rethrown.
            try
            {
                WriteCapacityCsv(csvPath, results, settings);
                ed.WriteMessage("\n  Capacity iteration CSV written to " + csvPath);
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\n  CSV export failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Pure-C# helper exposed so unit tests can validate the same row layout
        /// LEAFCAPACITYITERATE writes to disk. Writes a multi-line CSV with a
        /// header block and a one-row-per-scenario body.
        /// </summary>
        internal static void WriteCapacityCsv(
            string csvPath,
            IReadOnlyList<ScenarioResult> results,
            CapacityIterationSettings settings)
        {
            // A bare file name gives an empty directory, so nothing is created and the path
            // resolves against the current directory.
            string dir = Path.GetDirectoryName(csvPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // The whole file is built in memory and written in one call, which replaces any
            // existing file at csvPath.
            StringBuilder sb = new StringBuilder();
            // Lines starting with '#' record the sweep inputs ahead of the column header, so
            // anything reading the file has to skip them before parsing rows.
            sb.AppendLine("# LEAFCAPACITYITERATE capacity iteration sweep");
            sb.AppendLine(
                string.Format(CultureInfo.InvariantCulture,
                    "# GCR=[{0},{1}]x{2}; Tilt=[{3},{4}]x{5}; PmaxW={6}; CrossAxisM={7}",
                    settings.GcrMinValue, settings.GcrMaxValue, settings.GcrCount,
                    settings.TiltMinDeg, settings.TiltMaxDeg, settings.TiltCount,
                    settings.ModulePmaxW, settings.ModuleCrossAxisM));
            sb.AppendLine(
                $"gcr,tilt_deg,pitch_m,row_count,module_count,dc_kwp,acres_used");
            foreach (ScenarioResult r in results)
            {
                // Columns follow the header line. Fixed decimals (4 for GCR and tilt, 6 for pitch,
                // kWp and acres) and invariant culture keep the rows the same across locales.
                sb.AppendLine(
                    string.Format(CultureInfo.InvariantCulture,
                        "{0:F4},{1:F4},{2:F6},{3},{4},{5:F6},{6:F6}",
                        r.GcrTarget, r.TiltDeg, r.PitchM,
                        r.RowCount, r.ModuleCount, r.DcKwp, r.AcresUsed));
            }
            File.WriteAllText(csvPath, sb.ToString(), Encoding.UTF8);
        }
    }
}
