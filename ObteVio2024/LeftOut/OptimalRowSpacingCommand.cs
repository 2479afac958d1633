/*
 * Runs the LEAFOPTIMALSPACING command: it asks for a drawing-unit scale, a boundary polyline,
 * module dimensions, site location and sweep bounds, then hands the boundary (in meters) and the
 * settings to OptimalRowSpacingCalculator and prints the chosen pitch with a short preview of the
 * sweep. Interactive input is kept apart from the calculation: the command method gathers
 * everything into an OptimalRowSpacingSettings object, and RunCalculation uses only that object
 * and the vertex list, so it can be called without an editor. Settings start from the active
 * module and the drawing's stored latitude and longitude, and each prompt then offers the current
 * value as its default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Test1.Telemetry;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace ObteVio
{
    /// <summary>
    /// Public entry point for LEAFOPTIMALSPACING — Optimal Row Spacing (Solar Array Layout).
    /// Inputs (Site Boundary, Site Location, Module Spec) gathered by ad-hoc prompts;
    /// the calc itself is pure and headless-testable via RunCalculation.
    /// </summary>
    public class OptimalRowSpacingCommand
    {
        /// <summary>
        /// Default capture target shown by the prompt; a value outside (0, 1) entered later is
        /// rejected by the calculator and comes back as a failed outcome.
        /// </summary>
        internal const double DefaultTargetCapture = 0.99;
        /// <summary>
        /// Passed explicitly to the calculator, so the sweep here uses 20 steps. With a 2.1 m
        /// module and multipliers 1.5 and 3.0, that gives pitches from 3.15 m to 6.3 m in steps of
        /// about 0.166 m.
        /// </summary>
        internal const int DefaultSweepSteps = 20;

        /// <summary>
        /// Settings gathered from the user or tests.
        /// </summary>
        public sealed class OptimalRowSpacingSettings
        {
            /// <summary>
            /// Module defaults apply only when CreateDefaultSettings cannot read the active module.
            /// </summary>
            public double ModuleAlongAxisM { get; set; } = 1.0;
            public double ModuleCrossAxisM { get; set; } = 2.1;
            public double ModuleGapM { get; set; } = 0.02;
            public double ModulePmaxW { get; set; } = 600.0;

            /// <summary>
            /// Fallback latitude, used as the starting value when the drawing supplies no location.
            /// </summary>
            public double LatitudeDeg { get; set; } = 35.0;
            public double LongitudeDeg { get; set; }
            public double ModuleHeightM { get; set; } = 1.5;
            public bool Backtracking { get; set; } = true;

            /// <summary>Target irradiance capture fraction in (0, 1). Defaults to 0.99.</summary>
            public double TargetCapture { get; set; } = DefaultTargetCapture;
            /// <summary>Number of candidate pitches swept between the bounds. Defaults to 20.</summary>
            public int SweepSteps { get; set; } = DefaultSweepSteps;
            /// <summary>Lower sweep bound, as a multiple of the module's cross-axis dimension (1.5).</summary>
            public double PitchMinMultiplier { get; set; } = 1.5;
            /// <summary>Upper sweep bound, as a multiple of the module's cross-axis dimension (3.0).</summary>
            public double PitchMaxMultiplier { get; set; } = 3.0;
        }

        /// <summary>
        /// On failure, Success is false, ErrorMessage is set and Result stays null; on success,
        /// only Result is set.
        /// </summary>
        public sealed class OptimalRowSpacingOutcome
        {
            public bool Success { get; set; }
            public string ErrorMessage { get; set; }
            public OptimalRowSpacingCalculator.Result Result { get; set; }
        }

        /// <summary>
        /// Registers the command name that AutoCAD users type to run this method.
        /// </summary>
        [CommandMethod("LEAFOPTIMALSPACING")]
        public void LeafOptimalSpacingCommand()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;

            // The telemetry scope wraps the whole try/catch, so it is disposed after either the
            // success path or the error path has reported its event.
            using (Telemetry.BeginCommandScope("LEAFOPTIMALSPACING"))
            try
            {
                // A NaN return means the user left the unit prompt, and the command ends quietly
                // with no telemetry event.
                double mpu = PromptUnits(ed);
                if (double.IsNaN(mpu)) return;

                // Only Polyline entities can be picked; the reject message is shown for any other
                // class.
                var ent = new PromptEntityOptions("\nPick site-boundary polyline: ");
                ent.SetRejectMessage("\nMust be a polyline.");
                ent.AddAllowedClass(typeof(Polyline), false);
                var entSel = ed.GetEntity(ent);
                if (entSel.Status != PromptStatus.OK) return;

                List<(double x, double y)> vertices;
                OptimalRowSpacingSettings settings;
                OptimalRowSpacingOutcome outcome;

                // The read-only transaction is used only to copy the vertices, so the entity is no
                // longer needed once the transaction ends.
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var pl = tr.GetObject(entSel.ObjectId, OpenMode.ForRead) as Polyline;
                    if (pl == null)
                    {
                        ed.WriteMessage("\nLEAFOPTIMALSPACING: selected entity is not a polyline.");
                        // Committing a transaction that only read data is the usual way to end it.
                        tr.Commit();
                        return;
                    }

                    vertices = ExtractVertices(pl, mpu);
                    tr.Commit();
                }

                // The calculator checks this boundary only for null, so fewer than three points
                // would never form an area; such a boundary is reported here before any prompts
                // follow.
                if (vertices.Count < 3)
                {
                    ed.WriteMessage("\nLEAFOPTIMALSPACING: boundary polyline has fewer than 3 vertices.");
                    return;
                }

                // Defaults must be built before the prompts, because each prompt shows the current
                // setting as its Enter-to-accept value.
                settings = CreateDefaultSettings(db);

                // Each prompt group returns false on Cancel; the command then stops without
                // running the sweep or sending telemetry.
                if (!PromptModuleSpec(ed, settings)) return;
                if (!PromptSiteLocation(ed, settings)) return;
                if (!PromptSweep(ed, settings)) return;

                // Invalid combinations that the prompts allow, such as a minimum multiplier at or
                // above the maximum or only one sweep step, come back here as a failure message
                // rather than an exception.
                outcome = RunCalculation(vertices, settings);

                if (!outcome.Success)
                {
                    ed.WriteMessage("\nLEAFOPTIMALSPACING: " + outcome.ErrorMessage);
                    Telemetry.TrackEvent("LEAFOPTIMALSPACING", new Dictionary<string, string>
                    {
                        ["command_status"] = "Failed"
                    });
                    return;
                }

                ReportResults(ed, outcome.Result, settings);
                Telemetry.TrackEvent("LEAFOPTIMALSPACING", new Dictionary<string, string>
                {
                    ["command_status"] = "Succeeded"
                });
            }
            catch (System.Exception ex)
            {
                // Reached for exceptions that RunCalculation does not turn into a failed outcome,
                // and for errors raised by the prompts or the transaction.
                ed.WriteMessage("\nLEAFOPTIMALSPACING error: " + ex.Message);
                Telemetry.TrackEvent("LEAFOPTIMALSPACING", new Dictionary<string, string>
                {
                    ["command_status"] = "Failed"
                });
            }
        }

        /// <summary>
        /// Pure calculation entry point — no I/O. Public for unit tests.
        /// </summary>
        public static OptimalRowSpacingOutcome RunCalculation(
            IReadOnlyList<(double x, double y)> boundary,
            OptimalRowSpacingSettings settings)
        {
            // Nulls are turned into failed outcomes instead of exceptions, so callers only need to
            // check Success.
            if (boundary == null)
                return Failure("boundary is null");

            if (settings == null)
                return Failure("settings is null");

            try
            {
                // The settings are in meters, matching the boundary, which ExtractVertices has
                // already scaled.
                var module = new TrackerModuleSpec
                {
                    AlongAxisM = settings.ModuleAlongAxisM,
                    CrossAxisM = settings.ModuleCrossAxisM,
                    GapM = settings.ModuleGapM,
                    PmaxW = settings.ModulePmaxW
                };

                // This overload builds the shade delegate from latitude, longitude and
                // backtracking. The year parameter is not passed, so its default applies.
                var result = OptimalRowSpacingCalculator.Calculate(
                    boundary,
                    module,
                    settings.LatitudeDeg,
                    settings.LongitudeDeg,
                    settings.Backtracking,
                    settings.TargetCapture,
                    settings.SweepSteps,
                    settings.PitchMinMultiplier,
                    settings.PitchMaxMultiplier);

                // Any exception other than the two argument types below propagates to the caller.
                return new OptimalRowSpacingOutcome { Success = true, Result = result };
            }
            catch (ArgumentNullException ex)
            {
                return Failure(ex.Message);
            }
            catch (ArgumentException ex)
            {
                return Failure(ex.Message);
            }
        }

        /// <summary>
        /// The argument handlers below pass only the exception message here, so the outcome carries
        /// the text but not the exception.
        /// </summary>
        private static OptimalRowSpacingOutcome Failure(string message) =>
            new OptimalRowSpacingOutcome { Success = false, ErrorMessage = message };

        private static double PromptUnits(Editor ed) =>
            TerrainUnitsPrompt.PromptMetersPerDrawingUnit(ed, false);

        private static OptimalRowSpacingSettings CreateDefaultSettings(Database db)
        {
            var settings = new OptimalRowSpacingSettings();

            try
            {
                // Reads the module from the drawing's default properties, not from any value the
                // user has entered yet.
                var module = ModuleCommand.GetActiveModule(new DrawingProperties().Default);
                settings.ModuleAlongAxisM = module.AlongAxisM;
                settings.ModuleCrossAxisM = module.CrossAxisM;
                settings.ModuleGapM = module.GapM;
                // A Pmax of zero or less from the active module leaves the 600 W default in place.
                if (module.PmaxW > 0)
                    settings.ModulePmaxW = module.PmaxW;
            }
            catch (System.Exception ex)
            {
                // A failure to read the module is logged and otherwise ignored, so the settings
                // keep their built-in defaults.
                Telemetry.TrackExceptionNoThrow(ex, "OptimalRowSpacingCommand.CreateDefaultSettings");
            }

            // The ref arguments start from the current defaults, and whatever TryReadLatLon leaves
            // in them is written back whatever it returns.
            double lat = settings.LatitudeDeg;
            double lon = settings.LongitudeDeg;
            ShadeCommand.TryReadLatLon(db, ref lat, ref lon);
            settings.LatitudeDeg = lat;
            settings.LongitudeDeg = lon;

            return settings;
        }

        private static bool PromptModuleSpec(Editor ed, OptimalRowSpacingSettings settings)
        {
            // Zero and negative widths are refused by the prompt, because the width divides the
            // pitch to give GCR and scales both sweep bounds.
            if (!TryPromptDouble(ed, $"\nModule cross-axis dimension (m) <{settings.ModuleCrossAxisM:F3}>: ",
                    settings.ModuleCrossAxisM, allowZero: false, allowNeg: false, out var crossM))
                return false;
            settings.ModuleCrossAxisM = crossM;

            if (!TryPromptDouble(ed, $"\nModule along-axis dimension (m) <{settings.ModuleAlongAxisM:F3}>: ",
                    settings.ModuleAlongAxisM, allowZero: false, allowNeg: false, out var alongM))
                return false;
            settings.ModuleAlongAxisM = alongM;

            // The gap is the only module value allowed to be zero.
            if (!TryPromptDouble(ed, $"\nModule frame gap (m) <{settings.ModuleGapM:F3}>: ",
                    settings.ModuleGapM, allowZero: true, allowNeg: false, out var gapM))
                return false;
            settings.ModuleGapM = gapM;

            if (!TryPromptDouble(ed, $"\nModule Pmax (W) <{settings.ModulePmaxW:F1}>: ",
                    settings.ModulePmaxW, allowZero: false, allowNeg: false, out var pmax))
                return false;
            settings.ModulePmaxW = pmax;

            return true;
        }

        private static bool PromptSiteLocation(Editor ed, OptimalRowSpacingSettings settings)
        {
            var latOpts = new PromptDoubleOptions(
                $"\nSite latitude (degrees, +N/-S) <{settings.LatitudeDeg:F4}>: ")
            {
                AllowNone = true,
                AllowNegative = true,
                DefaultValue = settings.LatitudeDeg
            };
            var latRes = ed.GetDouble(latOpts);
            // Enter returns PromptStatus.None, which keeps the shown default; only Cancel stops
            // the command.
            if (latRes.Status == PromptStatus.Cancel) return false;
            settings.LatitudeDeg = latRes.Status == PromptStatus.None ? latOpts.DefaultValue : latRes.Value;
            // Latitude is clamped to ±89.9 degrees, so an entry of 95 becomes 89.9. Longitude is
            // stored as entered.
            settings.LatitudeDeg = Math.Max(-89.9, Math.Min(89.9, settings.LatitudeDeg));

            var lonOpts = new PromptDoubleOptions(
                $"\nSite longitude (degrees, +E/-W) <{settings.LongitudeDeg:F4}>: ")
            {
                AllowNone = true,
                AllowNegative = true,
                DefaultValue = settings.LongitudeDeg
            };
            var lonRes = ed.GetDouble(lonOpts);
            if (lonRes.Status == PromptStatus.Cancel) return false;
            settings.LongitudeDeg = lonRes.Status == PromptStatus.None ? lonOpts.DefaultValue : lonRes.Value;

            var backOpts = new PromptKeywordOptions("\nBacktracking [Yes/No] <Yes>: ")
            {
                AllowNone = true
            };
            backOpts.Keywords.Add("Yes");
            backOpts.Keywords.Add("No");
            backOpts.Keywords.Default = "Yes";
            var backRes = ed.GetKeywords(backOpts);
            if (backRes.Status == PromptStatus.Cancel) return false;
            // An empty reply, or any keyword other than "No", leaves backtracking on.
            settings.Backtracking = backRes.Status == PromptStatus.None || backRes.StringResult != "No";

            return true;
        }

        private static bool PromptSweep(Editor ed, OptimalRowSpacingSettings settings)
        {
            // The prompt only refuses zero and negative values; an entry such as 1.2 passes here
            // and is rejected later by the calculator's (0, 1) check.
            if (!TryPromptDouble(ed,
                    $"\nTarget irradiance capture (0-1) <{settings.TargetCapture:F3}>: ",
                    settings.TargetCapture, allowZero: false, allowNeg: false, out var target))
                return false;
            settings.TargetCapture = target;

            // Zero and negative counts are refused here, but 1 is accepted and then fails the
            // calculator's minimum of 2.
            if (!TryPromptInt(ed,
                    $"\nPitch sweep steps <{settings.SweepSteps}>: ",
                    settings.SweepSteps, out var steps))
                return false;
            settings.SweepSteps = steps;

            // Both multipliers are checked for sign on their own; their order is checked only
            // inside the calculator.
            if (!TryPromptDouble(ed,
                    $"\nMinimum pitch multiplier x module cross-axis <{settings.PitchMinMultiplier:F2}>: ",
                    settings.PitchMinMultiplier, allowZero: false, allowNeg: false, out var minMul))
                return false;
            settings.PitchMinMultiplier = minMul;

            if (!TryPromptDouble(ed,
                    $"\nMaximum pitch multiplier x module cross-axis <{settings.PitchMaxMultiplier:F2}>: ",
                    settings.PitchMaxMultiplier, allowZero: false, allowNeg: false, out var maxMul))
                return false;
            settings.PitchMaxMultiplier = maxMul;

            return true;
        }

        /// <summary>
        /// Cancel yields false with value 0; Enter with no number returns the supplied default, and
        /// any other status returns the typed value.
        /// </summary>
        private static bool TryPromptDouble(
            Editor ed, string message, double defaultValue,
            bool allowZero, bool allowNeg, out double value)
        {
            var opts = new PromptDoubleOptions(message)
            {
                AllowNone = true,
                AllowZero = allowZero,
                AllowNegative = allowNeg,
                DefaultValue = defaultValue
            };
            var res = ed.GetDouble(opts);
            if (res.Status == PromptStatus.Cancel)
            {
                value = 0;
                return false;
            }
            value = res.Status == PromptStatus.None ? defaultValue : res.Value;
            return true;
        }

        /// <summary>
        /// Same default-on-Enter behaviour as TryPromptDouble, but the options always forbid zero
        /// and negative integers.
        /// </summary>
        private static bool TryPromptInt(
            Editor ed, string message, int defaultValue, out int value)
        {
            var opts = new PromptIntegerOptions(message)
            {
                AllowNone = true,
                AllowZero = false,
                AllowNegative = false,
                DefaultValue = defaultValue
            };
            var res = ed.GetInteger(opts);
            if (res.Status == PromptStatus.Cancel)
            {
                value = 0;
                return false;
            }
            value = res.Status == PromptStatus.None ? defaultValue : res.Value;
            return true;
        }

        /// <summary>
        /// Each vertex is multiplied by the meters-per-unit factor; with a factor of 0.001, a
        /// drawing point at (2000, 500) becomes (2.0, 0.5). Only vertex positions are read, so arc
        /// bulges do not shape the boundary.
        /// </summary>
        internal static List<(double x, double y)> ExtractVertices(Polyline pl, double metersPerUnit)
        {
            var verts = new List<(double x, double y)>(pl.NumberOfVertices);
            for (int i = 0; i < pl.NumberOfVertices; i++)
            {
                Point2d p = pl.GetPoint2dAt(i);
                verts.Add((p.X * metersPerUnit, p.Y * metersPerUnit));
            }
            return verts;
        }

        private static void ReportResults(
            Editor ed,
            OptimalRowSpacingCalculator.Result result,
            OptimalRowSpacingSettings settings)
        {
            ed.WriteMessage("\nLEAFOPTIMALSPACING - Optimal Row Spacing Results:");
            // The P1 format prints 0.99 as 99.0 with a percent sign, formatted in the current
            // culture like the other header lines.
            ed.WriteMessage($"\n  Target capture : {settings.TargetCapture:P1}");
            ed.WriteMessage($"\n  Site           : lat {settings.LatitudeDeg:F2}, lon {settings.LongitudeDeg:F2}");
            ed.WriteMessage($"\n  Module         : {settings.ModuleCrossAxisM:F3} m cross-axis, " +
                            $"backtracking={settings.Backtracking}");
            ed.WriteMessage($"\n  Optimal pitch  : {result.OptimalPitchM:F3} m");
            // GCR is cross-axis width divided by pitch, so 2.1 m over 3.15 m prints as 0.667
            // (66.7%).
            ed.WriteMessage($"\n  Optimal GCR    : {result.OptimalGcr:F3} ({result.OptimalGcr * 100.0:F1}%)");
            ed.WriteMessage($"\n  Capture        : {result.IrradianceFraction:P2} " +
                            $"(shade loss {result.AnnualShadeLossPct:F2}%)");
            // When the target was not met, the figures above are for the widest swept pitch, not a
            // pitch that meets the target.
            ed.WriteMessage($"\n  Target achieved: {(result.TargetAchieved ? "yes" : "no - widest pitch reported")}");

            // The sweep runs from tightest to widest pitch, so this preview shows at most the five
            // tightest pitches.
            int previewCount = Math.Min(5, result.Sweep.Count);
            ed.WriteMessage("\n  Sweep:");
            ed.WriteMessage($"\n    Pitch    GCR    Capture    ShadeLoss  Rows");
            for (int i = 0; i < previewCount; i++)
            {
                var s = result.Sweep[i];
                // The table rows use the invariant culture so that the fixed column widths line up
                // whatever the user's decimal separator.
                ed.WriteMessage(string.Format(CultureInfo.InvariantCulture,
                    "\n    {0,6:F3}  {1,5:F3}  {2,8:P2}  " +
                    "{3,8:F2}%  {4,4}",
                    s.PitchM, s.Gcr, s.IrradianceFraction, s.AnnualShadeLossPct, s.RowCount));
            }
        }
    }
}
