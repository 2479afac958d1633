/*
 * Runs the automated string solve as a guided module that cannot start until the panel-groups
 * module is done. Before step 0 runs, the module saves a drawing snapshot and zooms to the panel
 * groups. After step 0 runs, it zooms to the new strings and flashes them. The solve step starts
 * the solver command, waits on its progress, and then validates the drawing, writing the string
 * count into the demo state. At completion the module counts the strings again, reports the
 * elapsed time, and stores the total on the V3 state for later modules.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ObteVio.Demo.Steps;
using ObteVio.Demo.V3.Drawing;

namespace ObteVio.Demo.V3.Modules
{
    /// <summary>
    /// String generation module covering the core automated workflow:
    /// solving strings within panel groups, understanding string tags,
    /// and reviewing the solver's connection strategy.
    /// </summary>
    public class StringGenerationModule : BaseModule
    {
        /// <summary>
        /// Lazily filled step cache, null until Steps is first read.
        /// </summary>
        private List<IDemoStep> _steps;

        public override string ModuleId => "string-generation";
        public override string Title => "String Generation";
        public override string SectionName => "Core Workflow";
        public override string Icon => "⚡";
        public override int EstimatedMinutes => 4;
        public override string ConceptSummary => "Generate string connections that minimize row jumps";
        public override string ConceptExplanation =>
            "Leaf generates string connections that minimize row jumps within each panel group - " +
            "every jump means more UV-rated wire and more labor. " +
            "The solver uses your configured string length.";
        public override string RealWorldContext =>
            "String layouts directly affect installer labor. Fewer row jumps means faster " +
            "wiring on the roof and lower material costs for UV-rated wire runs.";

        // Panel groups must exist before SOLVE can run
        public override List<string> HardPrerequisiteIds => new List<string> { "panel-groups" };

        /// <summary>
        /// Creates the three steps on first access and returns that same list afterwards.
        /// </summary>
        public override List<IDemoStep> Steps
        {
            get
            {
                if (_steps == null)
                    _steps = CreateSteps();
                return _steps;
            }
        }

        /// <summary>
        /// Index 0 in this list is SolveStringsStep. The drawing-action hooks below key on that
        /// index.
        /// </summary>
        private List<IDemoStep> CreateSteps()
        {
            return new List<IDemoStep>
            {
                new SolveStringsStep(),
                new UnderstandStringTagsStep(),
                new UnderstandSolverStep()
            };
        }

        /// <summary>
        /// stepIndex counts from zero, so 0 here means the step whose StepNumber is 1.
        /// </summary>
        public override DrawingAction GetPreStepDrawingAction(int stepIndex)
        {
            if (stepIndex == 0)
            {
                // The save comes before the zoom, so the snapshot named "pre_solve" records the
                // drawing before SOLVE adds strings.
                return DrawingAction.Sequence(
                    DrawingAction.Save("pre_solve"),
                    DrawingAction.ZoomTo("Panel Group", 0.15));
            }
            // Null is returned for every step other than the first, meaning this module supplies
            // no drawing action for them.
            return null;
        }

        /// <summary>
        /// Runs after step 0, when strings exist, so the zoom and flash have String objects to
        /// target.
        /// </summary>
        public override DrawingAction GetPostStepDrawingAction(int stepIndex)
        {
            if (stepIndex == 0)
            {
                return DrawingAction.Sequence(
                    DrawingAction.ZoomTo("String", 0.15),
                    DrawingAction.Flash("String", 3));
            }
            // As with the pre-step hook, only index 0 gets an action.
            return null;
        }

        /// <summary>
        /// Counts strings from the drawing itself rather than reusing the figure Validate stored,
        /// so string edits made after the solve are included.
        /// </summary>
        public override ModuleCompletionData OnModuleCompleted(DemoStateV3 state)
        {
            var data = base.OnModuleCompleted(state);

            int stringCount = DrawingValidationHelper.CountStrings();
            // This subtraction is only meaningful if ModuleStartTime is stored in UTC. For
            // example, a start 42.37 seconds earlier is shown as "42.4 seconds" by the F1 format
            // below.
            double elapsedSeconds = (System.DateTime.UtcNow - state.ModuleStartTime).TotalSeconds;

            // With 12 strings in the drawing, the headline reads "12 Strings Generated".
            data.Headline = $"{stringCount} Strings Generated";
            data.Stats["Strings"] = stringCount.ToString();
            // TotalPanelGroups is read from state as it is, so it reflects whatever an earlier
            // module stored there.
            data.Stats["Panel groups"] = state.TotalPanelGroups.ToString();
            data.TimeNote = $"{elapsedSeconds:F1} seconds (manual: ~15 min)";

            // Writes the count back to shared state. The module completion hook therefore has a
            // side effect beyond building the summary.
            state.TotalStrings = stringCount;

            data.NextTeaser = "Next: override the solver for exceptions";

            return data;
        }

        #region Steps

        /// <summary>
        /// Step 1: Run SOLVE to generate strings within panel groups.
        /// </summary>
        private class SolveStringsStep : BaseStep
        {
            public override int StepNumber => 1;
            public override string StepName => "Solve";
            public override string Title => "Generate Strings";

            /// <summary>
            /// Names the command, but ExecutePrimaryAction is overridden below and calls the solver
            /// directly.
            /// </summary>
            public override string CommandToExecute => "SOLVE";
            public override string PrimaryButtonLabel => "Solve";
            /// <summary>
            /// Marks the step for validation, so Validate decides success, not the action's return
            /// value.
            /// </summary>
            public override bool RequiresValidation => true;

            public override string Explanation =>
                "SOLVE generates string connections within each panel group.\n\n" +
                "The algorithm minimizes jumps between rows - fewer jumps means " +
                "less UV-rated wire on the roof and faster installation.\n\n" +
                "The demo uses a preset string length (15 panels). In your own projects, " +
                "run STRINGSIZER first to calculate the correct length for your hardware and location.";

            public override string DetailedHelp =>
                "Strings are drawn as polylines on the String layer. " +
                "Tags show the inverter, MPPT, and string number for each string.";

            /// <summary>
            /// Always returns true once the wait ends. Whether strings were produced is checked
            /// afterwards by Validate.
            /// </summary>
            public override async Task<bool> ExecutePrimaryAction(DemoState state)
            {
                // Passes the solve command as a lambda together with the value 300, then waits for
                // its progress to finish. ConfigureAwait(false) means the code after the await may
                // continue off the original context.
                await ExecuteAsyncCommandAndWaitForProgress(cmd => cmd.PanelGroupsSolveCmd(), 300)
                    .ConfigureAwait(false);
                return true;
            }

            /// <summary>
            /// Besides passing or failing the step, this records how many strings the validation
            /// counted on the older DemoState.
            /// </summary>
            public override bool Validate(DemoState state)
            {
                var result = DrawingValidationHelper.ValidateStrings();
                // The count is stored even when validation fails.
                state.NumStringsAdded = result.ObjectCount;
                return result.IsValid;
            }

            /// <summary>
            /// Runs the validation again rather than caching it, so the message matches the drawing
            /// as it is when the error is shown.
            /// </summary>
            public override string GetErrorMessage(DemoState state)
            {
                var result = DrawingValidationHelper.ValidateStrings();
                return result.Message;
            }
        }

        /// <summary>
        /// Step 2: Explain the string tag format (INV.MPPT.STRING).
        /// </summary>
        private class UnderstandStringTagsStep : BaseStep
        {
            public override int StepNumber => 2;
            public override string StepName => "UnderstandTags";
            public override string Title => "Understand String Tags";

            public override string PrimaryButtonLabel => "Continue";

            public override string Explanation =>
                "Each string has a tag like '1.A.3' - this means:\n\n" +
                "• 1 = Inverter number\n" +
                "• A = MPPT channel (A, B, C, ...)\n" +
                "• 3 = String number on that MPPT\n\n" +
                "Tags update automatically when you assign strings to inverters " +
                "or rebalance MPPTs.";

            public override string DetailedHelp =>
                "The tag format is configurable in settings (see the Settings Deep Dive module). " +
                "The default INV.MPPT.STR format matches common industry notation.";
        }

        /// <summary>
        /// Step 3: Explain the solver's connection strategy.
        /// </summary>
        private class UnderstandSolverStep : BaseStep
        {
            public override int StepNumber => 3;
            public override string StepName => "UnderstandSolver";
            public override string Title => "Understanding the Solver";

            public override string PrimaryButtonLabel => "Continue";

            /// <summary>
            /// Text only. It names three strategy types, but this step does not call or check them.
            /// </summary>
            public override string Explanation =>
                "Leaf uses three solver strategies depending on panel layout:\n\n" +
                "• GridSplitter - horizontal cuts with vertical jogs for regular rooftop grids\n" +
                "• RegionCarvingSplitter - region carving for irregular shapes and L-shaped arrays\n" +
                "• ColumnCarvingStrategy - column-based stringing for regular ground mount arrays\n\n" +
                "The solver picks the best strategy automatically based on your panel layout.";

            public override string DetailedHelp =>
                "GridSplitter works best for rectangular rooftop arrays with consistent " +
                "row spacing. RegionCarvingSplitter handles complex shapes by carving " +
                "connected regions. ColumnCarvingStrategy activates when the layout " +
                "has regular columns (typical of ground mount racking).\n\n" +
                "Sparse zones below 60% of the median column density trigger " +
                "column carving automatically.";
        }

        #endregion
    }
}
