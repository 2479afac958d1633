/*
 * Defines a four-step tutorial module whose steps show the real-project command order, how to pick
 * a preset, frequent first-time errors and recovery commands. The module supplies its identity,
 * display text and time estimate through overrides. It builds its step list on the first read of
 * Steps and returns that same list afterwards. On completion it adds a fixed headline, stats and
 * teaser to the data the base class produces. Only the last step overrides CommandToExecute and
 * CanSkip; the other three only present text.
 */
using System.Collections.Generic;
using ObteVio.Demo.Steps;

namespace ObteVio.Demo.V3.Modules
{
    /// <summary>
    /// Module 10 — Using Leaf on Your Projects. Production workflow guidance.
    /// </summary>
    public class TransitionModule : BaseModule
    {
        /// <summary>
        /// Null until Steps is first read; after that it holds one list for the module's lifetime,
        /// so the step objects are shared across every read.
        /// </summary>
        private List<IDemoStep> _steps;

        /// <summary>
        /// Stable key that is separate from the display Title; modules refer to each other by these
        /// keys, as ZoneHeightsModule does in SoftPrerequisiteIds.
        /// </summary>
        public override string ModuleId => "transition";
        public override string Title => "Using Leaf on Your Projects";
        public override string SectionName => "Next Steps";
        public override string Icon => "→";
        public override int EstimatedMinutes => 3;

        public override string ConceptSummary => "How to start using Leaf on your own drawings";
        public override string ConceptExplanation =>
            "The demo used preset settings and a sample drawing. The production workflow order is different from the demo learning order - you configure first, then detect, then solve, then route.";
        public override string RealWorldContext =>
            "The first real project takes longer than the demo because you need to match settings to your specific hardware, drawing conventions, and layer names. " +
            "After the first project, the preset you save makes subsequent projects fast.";

        public override List<IDemoStep> Steps
        {
            get
            {
                // Lazy creation: the first read builds the steps and later reads return the same
                // list, so a caller that adds to or removes from it changes what every later read
                // sees.
                if (_steps == null)
                {
                    _steps = CreateSteps();
                }
                return _steps;
            }
        }

        private List<IDemoStep> CreateSteps()
        {
            // List order matches the StepNumber values 1 to 4 declared in the step classes;
            // adding, removing or reordering a step means keeping both in agreement.
            return new List<IDemoStep>
            {
                new ProductionWorkflowStep(),
                new PresetSelectionGuideStep(),
                new CommonMistakesStep(),
                new RecoveryCommandsStep()
            };
        }

        /// <summary>
        /// Starts from the base completion data and overwrites its headline, two stats entries and
        /// teaser. The stats are fixed text, not counted from the state passed in.
        /// </summary>
        public override ModuleCompletionData OnModuleCompleted(DemoStateV3 state)
        {
            // The base call has to run first because the following lines write into the object it
            // returns.
            var data = base.OnModuleCompleted(state);
            data.Headline = "You're Ready";
            data.Stats["Commands covered"] = "15+";
            data.Stats["Recovery commands"] = "4";
            data.NextTeaser = "Open your own drawing and start designing.";
            return data;
        }

        #region Steps

        /// <summary>
        /// Overrides neither CommandToExecute nor ExecutePrimaryAction, so what its Continue button
        /// does comes entirely from BaseStep.
        /// </summary>
        private class ProductionWorkflowStep : BaseStep
        {
            public override int StepNumber => 1;
            public override string StepName => "ProductionWorkflow";
            public override string Title => "Production Workflow Order";
            public override string PrimaryButtonLabel => "Continue";

            /// <summary>
            /// The "\n\n" pairs put blank lines between blocks. DetailedHelp refers to the numbers
            /// in this list ("after step 4", "before step 8"), so renumbering one text means
            /// editing the other.
            /// </summary>
            public override string Explanation =>
                "The correct command sequence for real projects:\n\n" +
                "1. LEAFLOGIN - authenticate (if not already signed in)\n" +
                "2. STRINGOPTIONS - set installation type, module layer, hardware\n" +
                "3. STRINGSIZER - calculate string length for your hardware + location\n" +
                "4. PANELGROUPCREATE - detect and group panels\n" +
                "5. SOLVE - generate string connections\n" +
                "6. ADDINVERTER - place inverters\n" +
                "7. HOMERUNS - generate cable routes\n" +
                "8. CABLEEXPORT - export circuit data\n" +
                "9. LEAFPROPERTIESWRITE - save design state to drawing\n\n" +
                "In the demo, we used preset string lengths and skipped STRINGSIZER. " +
                "In production, ALWAYS run STRINGSIZER before SOLVE.";

            public override string DetailedHelp =>
                "Optional commands between steps:\n\n" +
                "• ADDPANELS after step 4 - balance groups for even strings\n" +
                "• ASSIGNSTRINGS after step 6 - assign strings to inverters if deferred\n" +
                "• INVBALANCE after step 6 - balance MPPTs across inverters\n" +
                "• HOMERUNADJUST after step 7 - fine-tune cable routes\n" +
                "• ZONEHEIGHT before step 8 - add elevation zones";
        }

        /// <summary>
        /// Another text-only step; its StepNumber of 2 must match its position in CreateSteps.
        /// </summary>
        private class PresetSelectionGuideStep : BaseStep
        {
            public override int StepNumber => 2;
            public override string StepName => "PresetSelectionGuide";
            public override string Title => "Preset Selection Guide";
            public override string PrimaryButtonLabel => "Continue";

            public override string Explanation =>
                "Choose your starting preset based on project type:\n\n" +
                "• Rooftop with string inverters → Rooftop preset\n" +
                "• Rooftop with SolarEdge → SolarEdge preset\n" +
                "• Ground mount with combiner boxes → Ground Mount preset\n" +
                "• Ground mount with string inverters → Start from Rooftop preset, switch to Ground mode\n\n" +
                "After loading a preset, customize: set your actual module layer, select your inverter and module from the database, and run STRINGSIZER for your location.";

            public override string DetailedHelp =>
                "Save your customized configuration as a new preset after your first project. " +
                "Future projects of the same type start with a single preset load instead of manual configuration.";
        }

        private class CommonMistakesStep : BaseStep
        {
            public override int StepNumber => 3;
            public override string StepName => "CommonMistakes";
            public override string Title => "Common First-Time Mistakes";
            public override string PrimaryButtonLabel => "Continue";

            /// <summary>
            /// Each gotcha is its own blank-line-separated paragraph. The command names it mentions
            /// should match those listed in ProductionWorkflowStep so the two screens agree.
            /// </summary>
            public override string Explanation =>
                "Top gotchas to avoid:\n\n" +
                "• Wrong module layer - if PANELGROUPCREATE finds 0 panels, check that Module Layer matches your drawing's panel layer name\n\n" +
                "• Extract from Blocks off - if panels are inside block definitions (common in ground mount), enable 'Extract from Rack Blocks'\n\n" +
                "• Preset string length - don't use the demo default (15). Run STRINGSIZER for your specific hardware + location\n\n" +
                "• Units mismatch - Max Panel Gap of 36 is 3 feet in inches, but absurdly small in millimeters. Check your drawing units.\n\n" +
                "• Closing without LEAFPROPERTIESWRITE - design state lives in memory. Save before closing or it's lost.\n\n" +
                "• Running PANELGROUPCREATE again - this deletes existing groups AND all strings. Only re-run if starting over.";

            public override string DetailedHelp =>
                "The most common support request is 'PANELGROUPCREATE found 0 panels.' " +
                "The fix is almost always one of: wrong Module Layer name, Extract from Blocks not enabled, or panels on a frozen/off layer.";
        }

        /// <summary>
        /// The only step in this module that names a command and allows skipping, so a user can
        /// finish the module without running it.
        /// </summary>
        private class RecoveryCommandsStep : BaseStep
        {
            public override int StepNumber => 4;
            public override string StepName => "RecoveryCommands";
            public override string Title => "Recovery Commands";
            /// <summary>
            /// Names the command this step exists to demonstrate; the "Check Status" label is
            /// worded to describe it.
            /// </summary>
            public override string CommandToExecute => "LEAFSTATUS";
            public override string PrimaryButtonLabel => "Check Status";
            public override bool CanSkip => true;

            public override string Explanation =>
                "When things go wrong, these commands help you recover:\n\n" +
                "• STRINGREBUILD - repairs corrupted string-panel associations. Safe to run anytime without losing work.\n\n" +
                "• LEAFPROPERTIESREAD - reloads saved design state from the drawing. Use this if counters or assignments seem wrong.\n\n" +
                "• LEAFSTATUS - check if you're authenticated and see your subscription status.\n\n" +
                "• BUGREPORT - submit a diagnostic report with drawing stats, plugin version, and system info. Use this if something isn't working and you need support.";

            public override string DetailedHelp =>
                "STRINGREBUILD is the most useful recovery command. It walks every string polyline in the drawing, " +
                "verifies panel handle references, and repairs broken associations. Run it after any unexpected " +
                "behavior with strings or inverter assignments.";
        }

        #endregion
    }
}
