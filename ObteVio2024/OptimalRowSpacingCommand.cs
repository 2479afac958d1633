/*
 * Implements an AutoCAD command that asks for a drawing unit scale, a site-boundary polyline and
 * module, site and sweep settings, then runs the row-pitch sweep and prints the chosen pitch and
 * the first few sweep rows. Control runs from the command method through the prompt helpers into a
 * settings object, which is filled first from built-in defaults, then from the active module and
 * the drawing's stored latitude and longitude, then from user answers. RunCalculation is the only
 * part that does no UI. It turns argument errors from the calculator into a failure outcome
 * instead of throwing. Each command run opens a telemetry scope, and every run that gets past the
 * prompts records a Succeeded or Failed event.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Test1.Telemetry;

namespace ObteVio
{
    /// <summary>
    /// <c>LEAFOPTIMALSPACING</c> command. Reads boundary polyline vertices from a user-picked entity,
    /// collects site/array parameters via prompts (module spec, latitude, longitude, target irradiance
    /// capture, sweep steps), runs <see cref="OptimalRowSpacingCalculator.Calculate"/>, and reports the optimal
    /// pitch with the sweep table to the command line.
    /// </summary>
    public class OptimalRowSpacingCommand
    {
        /// <summary>
        /// Used as the initial value of OptimalRowSpacingSettings.TargetCapture, so it is the first
        /// default shown at the target-capture prompt.
        /// </summary>
        internal const double DefaultTargetCapture = 0.99;
        /// <summary>
        /// Used as the initial value of OptimalRowSpacingSettings.SweepSteps, and shown as the
        /// default at the sweep-steps prompt.
        /// </summary>
        internal const int DefaultSweepSteps = 20;

        /// <summary>
        /// Settings consumed by the side-effect-free core (<see cref="RunCalculation"/>).
        /// </summary>
        public sealed class OptimalRowSpacingSettings
        {
            /// <summary>
            /// Has no initializer. CreateDefaultSettings overwrites it with whatever
            /// ShadeCommand.TryReadLatLon leaves in its ref argument.
            /// </summary>
            public double LongitudeDeg { get; set; }
            /// <summary>
            /// These defaults are DefaultTargetCapture and DefaultSweepSteps, which match the
            /// calculator's own defaults; change them together.
            /// </summary>
            public double TargetCapture { get; set; } = DefaultTargetCapture;
            public int SweepSteps { get; set; } = DefaultSweepSteps;
            /// <summary>
            /// The two multipliers are scaled by ModuleCrossAxisM to give the sweep range. With the
            /// defaults 1.5 and 3.0 and a 2.1 m module, pitches run from 3.15 m to 6.3 m.
            /// </summary>
            public double PitchMinMultiplier { get; set; } = 1.5;
            public double PitchMaxMultiplier { get; set; } = 3.0;
            public double ModuleAlongAxisM { get; set; } = 1.0;
            /// <summary>
            /// Sets the calculator's pitch range and becomes the shade geometry's collector width,
            /// so it drives both the pitch range and the GCR.
            /// </summary>
            public double ModuleCrossAxisM { get; set; } = 2.1;
            public double ModuleGapM { get; set; } = 0.02;
            public double ModulePmaxW { get; set; } = 600.0;
            /// <summary>
            /// Used only when the drawing supplies no site location; PromptSiteLocation later
            /// clamps it to ±89.9.
            /// </summary>
            public double LatitudeDeg { get; set; } = 35.0;
            public double ModuleHeightM { get; set; } = 1.5;
            public bool Backtracking { get; set; } = true;
        }

        /// <summary>
        /// Outcome of the side-effect-free calculation core. Wraps
        /// <see cref="OptimalRowSpacingCalculator.Result"/>.
        /// </summary>
        public sealed class OptimalRowSpacingOutcome
        {
            /// <summary>
            /// When false, ErrorMessage holds the reason and Result is left null.
            /// </summary>
            public bool Success { get; set; }
            public string ErrorMessage { get; set; }
            public OptimalRowSpacingCalculator.Result Result { get; set; }
        }

        /// <summary>
        /// Registered with AutoCAD under this name; the method runs against the active document.
        /// </summary>
        [CommandMethod("LEAFOPTIMALSPACING")]
        public void LeafOptimalSpacingCommand()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            // The scope is disposed on every exit path, including the early returns after a
            // cancelled prompt.
            using (Telemetry.BeginCommandScope("LEAFOPTIMALSPACING"))
            {
                try
                {
                    // The helper signals cancellation with NaN rather than a status, so NaN is
                    // tested before any other work.
                    double metersPerUnit = PromptUnits(ed);
                    if (double.IsNaN(metersPerUnit))
                    {
                        return; // user cancelled
                    }

                    PromptEntityOptions peo = new PromptEntityOptions("\nPick site-boundary polyline: ");
                    peo.SetRejectMessage("\nMust be a polyline.");
                    // Passing false limits the pick to lightweight Polyline objects and rejects
                    // classes derived from it.
                    peo.AddAllowedClass(typeof(Polyline), false);
                    PromptEntityResult per = ed.GetEntity(peo);
                    if (per.Status != PromptStatus.OK)
                    {
                        return;
                    }

                    List<(double X, double Y)> boundary;
                    // The transaction only reads the entity. It is committed on both paths so the
                    // read never becomes an abort.
                    using (Transaction tr = db.TransactionManager.StartTransaction())
                    {
                        Polyline pl = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Polyline;
                        if (pl == null)
                        {
                            ed.WriteMessage("\nLEAFOPTIMALSPACING: selected entity is not a polyline.");
                            tr.Commit();
                            return;
                        }
                        // Vertices are converted to meters here, so everything downstream,
                        // including the shade geometry with MetersPerUnit 1.0, works in meters.
                        boundary = ExtractVertices(pl, metersPerUnit);
                        tr.Commit();
                    }

                    // Three vertices is the fewest that can enclose an area. This check returns
                    // without a telemetry event.
                    if (boundary.Count < 3)
                    {
                        ed.WriteMessage("\nLEAFOPTIMALSPACING: boundary polyline has fewer than 3 vertices.");
                        return;
                    }

                    // Defaults are built before any prompt so each prompt can offer the drawing's
                    // active module and site values as its default.
                    OptimalRowSpacingSettings settings = CreateDefaultSettings(db);

                    // Prompts run in the order module, site, sweep. A cancel at any of them ends
                    // the command quietly, with no telemetry event.
                    if (!PromptModuleSpec(ed, settings))
                    {
                        return;
                    }
                    if (!PromptSiteLocation(ed, settings))
                    {
                        return;
                    }
                    if (!PromptSweep(ed, settings))
                    {
                        return;
                    }

                    // Calculator argument errors come back here as a failed outcome. Any other
                    // exception skips to the catch block below.
                    OptimalRowSpacingOutcome outcome = RunCalculation(boundary, settings);
                    if (!outcome.Success)
                    {
                        ed.WriteMessage("\nLEAFOPTIMALSPACING: " + outcome.ErrorMessage);
                        Telemetry.TrackEvent("LEAFOPTIMALSPACING", new System.Collections.Generic.Dictionary<string, string>
                        { { "command_status", "Failed" } });
                        return;
                    }

                    ReportResults(ed, outcome.Result, settings);
                    Telemetry.TrackEvent("LEAFOPTIMALSPACING", new System.Collections.Generic.Dictionary<string, string>
                    { { "command_status", "Succeeded" } });
                }
                catch (System.Exception ex)
                {
                    // Catches anything else thrown by prompts, the transaction, the shade
                    // evaluation or reporting. The message is shown and the run is recorded as
                    // Failed.
                    ed.WriteMessage("\nLEAFOPTIMALSPACING error: " + ex.Message);
                    Telemetry.TrackEvent("LEAFOPTIMALSPACING", new System.Collections.Generic.Dictionary<string, string>
                    { { "command_status", "Failed" } });
                }
            }
        }

        /// <summary>
        /// Side-effect-free calculation core, separated from prompting for testability.
        /// </summary>
        public static OptimalRowSpacingOutcome RunCalculation(
            IReadOnlyList<(double X, double Y)> boundary,
            OptimalRowSpacingSettings settings)
        {
            // Null inputs return a failure outcome instead of throwing, so callers only need to
            // check Success.
            if (boundary == null)
            {
                return Failure("boundary is null");
            }
            if (settings == null)
            {
                return Failure("settings is null");
            }

            try
            {
                // Only the along-axis, cross-axis, gap and Pmax settings go into the module spec.
                TrackerModuleSpec module = new TrackerModuleSpec
                {
                    AlongAxisM = settings.ModuleAlongAxisM,
                    CrossAxisM = settings.ModuleCrossAxisM,
                    GapM = settings.ModuleGapM,
                    PmaxW = settings.ModulePmaxW
                };

                // The shade year is fixed here rather than taken from settings, so every run
                // evaluates the same calendar year.
                int year = 2025;
                // Calls the location overload, which builds shade geometry from the module and
                // evaluates ShadeTableGenerator once per sweep candidate.
                OptimalRowSpacingCalculator.Result result = OptimalRowSpacingCalculator.Calculate(
                    boundary,
                    module,
                    settings.LatitudeDeg,
                    settings.LongitudeDeg,
                    settings.Backtracking,
                    settings.TargetCapture,
                    settings.SweepSteps,
                    settings.PitchMinMultiplier,
                    settings.PitchMaxMultiplier,
                    year);

                return new OptimalRowSpacingOutcome { Success = true, Result = result };
            }
            catch (ArgumentNullException ex)
            {
                // This catch must come before the ArgumentException one, because
                // ArgumentNullException derives from it. Both produce the same failure outcome.
                return Failure(ex.Message);
            }
            catch (ArgumentException ex)
            {
                // Covers the calculator's range checks, such as a target of 1 or more, fewer than
                // two sweep steps, or a minimum multiplier not below the maximum.
                return Failure(ex.Message);
            }
        }

        private static OptimalRowSpacingOutcome Failure(string message)
        {
            return new OptimalRowSpacingOutcome { Success = false, ErrorMessage = message };
        }

        // ---------- Prompting ----------

        private static double PromptUnits(Editor ed)
        {
            // O(1).
            return TerrainUnitsPrompt.PromptMetersPerDrawingUnit(ed, false);
        }

        /// <summary>
        /// O(1). Builds the default settings from the active module and the drawing's site location,
        /// without UI.
        /// </summary>
        private static OptimalRowSpacingSettings CreateDefaultSettings(Database db)
        {
            // Starts from the property initializers, which act as fallbacks when the drawing gives
            // nothing.
            OptimalRowSpacingSettings settings = new OptimalRowSpacingSettings();
            try
            {
                // If the lookup throws, or returns null and so fails on the first property read,
                // the exception is logged without rethrowing. Module fields not yet assigned keep
                // their built-in defaults.
                TrackerModuleSpec active = ModuleCommand.GetActiveModule(new DrawingProperties().Default);
                settings.ModuleAlongAxisM = active.AlongAxisM;
                settings.ModuleCrossAxisM = active.CrossAxisM;
                settings.ModuleGapM = active.GapM;
                // A zero or negative active Pmax keeps the built-in 600 W default.
                if (active.PmaxW > 0.0)
                {
                    settings.ModulePmaxW = active.PmaxW;
                }
            }
            catch (System.Exception ex)
            {
                Telemetry.TrackExceptionNoThrow(ex, "OptimalRowSpacingCommand.CreateDefaultSettings");
            }

            // Properties cannot be passed by ref, so the values go through locals and are written
            // back afterwards.
            double latitudeDeg = settings.LatitudeDeg;
            double longitudeDeg = settings.LongitudeDeg;
            ShadeCommand.TryReadLatLon(db, ref latitudeDeg, ref longitudeDeg);
            settings.LatitudeDeg = latitudeDeg;
            settings.LongitudeDeg = longitudeDeg;
            return settings;
        }

        private static bool PromptModuleSpec(Editor ed, OptimalRowSpacingSettings settings)
        {
            // Cross-axis must be positive because it sets the pitch range and the GCR denominator.
            // Only the gap prompt allows zero.
            if (!TryPromptDouble(ed, $"\nModule cross-axis dimension (m) <{settings.ModuleCrossAxisM:F3}>: ",
                    settings.ModuleCrossAxisM, false, false, out double v))
            {
                return false;
            }
            settings.ModuleCrossAxisM = v;

            if (!TryPromptDouble(ed, $"\nModule along-axis dimension (m) <{settings.ModuleAlongAxisM:F3}>: ",
                    settings.ModuleAlongAxisM, false, false, out v))
            {
                return false;
            }
            settings.ModuleAlongAxisM = v;

            if (!TryPromptDouble(ed, $"\nModule frame gap (m) <{settings.ModuleGapM:F3}>: ",
                    settings.ModuleGapM, true, false, out v))
            {
                return false;
            }
            settings.ModuleGapM = v;

            if (!TryPromptDouble(ed, $"\nModule Pmax (W) <{settings.ModulePmaxW:F1}>: ",
                    settings.ModulePmaxW, false, false, out v))
            {
                return false;
            }
            settings.ModulePmaxW = v;
            // O(1).
            return true;
        }

        private static bool PromptSiteLocation(Editor ed, OptimalRowSpacingSettings settings)
        {
            // Pressing Enter returns status None and keeps the default taken from the drawing or
            // the built-in value.
            PromptDoubleOptions latOpts = new PromptDoubleOptions($"\nSite latitude (degrees, +N/-S) <{settings.LatitudeDeg:F4}>: ")
            {
                DefaultValue = settings.LatitudeDeg
            };
            latOpts.AllowNone = true;
            latOpts.AllowNegative = true;
            PromptDoubleOptions latRequest = latOpts;
            PromptDoubleResult latResult = ed.GetDouble(latRequest);
            if (latResult.Status == PromptStatus.Cancel)
            {
                return false;
            }
            settings.LatitudeDeg = latResult.Status == PromptStatus.None ? latRequest.DefaultValue : latResult.Value;
            // Latitude is clamped to ±89.9 degrees, so an entry of 95 becomes 89.9. Longitude is
            // not clamped.
            settings.LatitudeDeg = Math.Max(-89.9, Math.Min(89.9, settings.LatitudeDeg));

            PromptDoubleOptions lonOpts = new PromptDoubleOptions($"\nSite longitude (degrees, +E/-W) <{settings.LongitudeDeg:F4}>: ")
            {
                DefaultValue = settings.LongitudeDeg
            };
            lonOpts.AllowNone = true;
            lonOpts.AllowNegative = true;
            PromptDoubleOptions lonRequest = lonOpts;
            PromptDoubleResult lonResult = ed.GetDouble(lonRequest);
            if (lonResult.Status == PromptStatus.Cancel)
            {
                return false;
            }
            settings.LongitudeDeg = lonResult.Status == PromptStatus.None ? lonRequest.DefaultValue : lonResult.Value;

            PromptKeywordOptions backtrackOpts = new PromptKeywordOptions("\nBacktracking [Yes/No] <Yes>: ")
            {
                AllowNone = true
            };
            backtrackOpts.Keywords.Add("Yes");
            backtrackOpts.Keywords.Add("No");
            backtrackOpts.Keywords.Default = "Yes";
            PromptResult backtrackResult = ed.GetKeywords(backtrackOpts);
            if (backtrackResult.Status == PromptStatus.Cancel)
            {
                return false;
            }
            // Backtracking is true on Enter or on any answer other than the No keyword.
            settings.Backtracking = backtrackResult.Status == PromptStatus.None || backtrackResult.StringResult != "No";
            // O(1).
            return true;
        }

        private static bool PromptSweep(Editor ed, OptimalRowSpacingSettings settings)
        {
            // Only zero and negative values are refused here. A target of 1 or more passes this
            // prompt and is rejected later by the calculator, which shows as a failed outcome.
            if (!TryPromptDouble(ed, $"\nTarget irradiance capture (0-1) <{settings.TargetCapture:F3}>: ",
                    settings.TargetCapture, false, false, out double v))
            {
                return false;
            }
            settings.TargetCapture = v;

            // The prompt refuses zero and negatives but accepts 1, which the calculator then
            // rejects because it needs at least two steps.
            if (!TryPromptInt(ed, $"\nPitch sweep steps <{settings.SweepSteps}>: ",
                    settings.SweepSteps, out int i))
            {
                return false;
            }
            settings.SweepSteps = i;

            if (!TryPromptDouble(ed, $"\nMinimum pitch multiplier x module cross-axis <{settings.PitchMinMultiplier:F2}>: ",
                    settings.PitchMinMultiplier, false, false, out v))
            {
                return false;
            }
            settings.PitchMinMultiplier = v;

            // Nothing here checks that the maximum exceeds the minimum; the calculator's check
            // reports it.
            if (!TryPromptDouble(ed, $"\nMaximum pitch multiplier x module cross-axis <{settings.PitchMaxMultiplier:F2}>: ",
                    settings.PitchMaxMultiplier, false, false, out v))
            {
                return false;
            }
            settings.PitchMaxMultiplier = v;
            // O(1).
            return true;
        }

        /// <summary>O(1). Reads a double from the user with the supplied default and bounds.</summary>
        private static bool TryPromptDouble(Editor ed, string message, double defaultValue, bool allowZero, bool allowNeg, out double value)
        {
            PromptDoubleOptions opts = new PromptDoubleOptions(message)
            {
                DefaultValue = defaultValue
            };
            opts.AllowNone = true;
            opts.AllowZero = allowZero;
            opts.AllowNegative = allowNeg;

            PromptDoubleOptions request = opts;
            PromptDoubleResult result = ed.GetDouble(request);
            // Returns false only on Cancel. Any other status except None takes result.Value.
            if (result.Status == PromptStatus.Cancel)
            {
                // The out parameter must be assigned even on cancel; callers ignore it when the
                // return is false.
                value = 0.0;
                return false;
            }
            // None means the user pressed Enter, so the value shown in the prompt text is used.
            value = result.Status == PromptStatus.None ? defaultValue : result.Value;
            return true;
        }

        /// <summary>O(1). Reads a positive integer from the user with the supplied default.</summary>
        private static bool TryPromptInt(Editor ed, string message, int defaultValue, out int value)
        {
            PromptIntegerOptions opts = new PromptIntegerOptions(message)
            {
                DefaultValue = defaultValue
            };
            opts.AllowNone = true;
            opts.AllowZero = false;
            opts.AllowNegative = false;

            PromptIntegerOptions request = opts;
            PromptIntegerResult result = ed.GetInteger(request);
            // Same cancel and default handling as TryPromptDouble, for an integer that must be
            // positive.
            if (result.Status == PromptStatus.Cancel)
            {
                value = 0;
                return false;
            }
            value = result.Status == PromptStatus.None ? defaultValue : result.Value;
            return true;
        }

        /// <summary>O(verts). Extracts polyline vertices in meters from a polyline's XY coordinates.</summary>
        internal static List<(double X, double Y)> ExtractVertices(Polyline pl, double metersPerUnit)
        {
            // Only vertex points are read, so an arc segment adds just its two endpoints, because
            // bulge values are never used.
            var vertices = new (double X, double Y)[pl.NumberOfVertices];
            for (int v = 0; v < pl.NumberOfVertices; v++)
            {
                Point2d p = pl.GetPoint2dAt(v);
                // Each coordinate is scaled to meters. With 0.3048 m per unit, vertex (100, 50)
                // becomes (30.48, 15.24).
                vertices[v] = (p.X * metersPerUnit, p.Y * metersPerUnit);
            }
            return new List<(double X, double Y)>(vertices);
        }

        // ---------- Reporting ----------

        /// <summary>Writes the result summary and the first sweep rows to the command line.</summary>
        private static void ReportResults(Editor ed, OptimalRowSpacingCalculator.Result result, OptimalRowSpacingSettings settings)
        {
            ed.WriteMessage("\nLEAFOPTIMALSPACING - Optimal Row Spacing Results:");
            ed.WriteMessage($"\n  Target capture : {settings.TargetCapture:P1}");
            ed.WriteMessage($"\n  Site           : lat {settings.LatitudeDeg:F2}, lon {settings.LongitudeDeg:F2}");
            ed.WriteMessage($"\n  Module         : {settings.ModuleCrossAxisM:F3} m cross-axis, backtracking={settings.Backtracking}");
            ed.WriteMessage($"\n  Optimal pitch  : {result.OptimalPitchM:F3} m");
            // GCR is printed both as a fraction and as a percent, so 0.7 appears as 0.700 (70.0%).
            ed.WriteMessage($"\n  Optimal GCR    : {result.OptimalGcr:F3} ({result.OptimalGcr * 100.0:F1}%)");
            ed.WriteMessage($"\n  Capture        : {result.IrradianceFraction:P2} (shade loss {result.AnnualShadeLossPct:F2}%)");
            // When false, the figures above describe the widest swept pitch rather than one that
            // met the target.
            ed.WriteMessage($"\n  Target achieved: {(result.TargetAchieved ? "yes" : "no - widest pitch reported")}");

            // At most five rows are shown, and they are the narrowest pitches. With 20 steps, the
            // remaining 15 wider candidates are not printed.
            int preview = Math.Min(5, result.Sweep.Count);
            ed.WriteMessage($"\n  Sweep:");
            ed.WriteMessage($"\n    Pitch    GCR    Capture    ShadeLoss  Rows");
            for (int i = 0; i < preview; i++)
            {
                OptimalRowSpacingCalculator.SweepEntry e = result.Sweep[i];
                // Invariant culture keeps a period as the decimal separator in the table, while
                // the summary lines above use the current culture.
                ed.WriteMessage(string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "\n    {0,6:F3}  {1,5:F3}  {2,8:P2}  {3,8:F2}%  {4,4}",
                    e.PitchM, e.Gcr, e.IrradianceFraction, e.AnnualShadeLossPct, e.RowCount));
            }
        }
    }
}
