/*
 * Teaches manual string editing as a short module with two steps. It depends softly on the string
 * generation module. The first step's primary button and the second step's secondary button both
 * open the editing toolbox as a modeless dialog. Each of them first sets a flag on the shared demo
 * state that suppresses reshowing the demo form. Completion reuses the base summary and replaces
 * only its headline and teaser.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using ObteVio.Demo.Steps;
using ObteVio.Demo.V3.Drawing;

namespace ObteVio.Demo.V3.Modules
{
    /// <summary>
    /// String editing module covering manual string operations: deleting, creating,
    /// flipping direction, and adding strings. Demonstrates the six editing commands
    /// available in the StringEditingToolbox with hands-on practice.
    /// </summary>
    public class StringEditingModule : BaseModule
    {
        /// <summary>
        /// Caches the step list so that it is built on first read only.
        /// </summary>
        private List<IDemoStep> _steps;

        public override string ModuleId => "string-editing";
        public override string Title => "String Editing";
        public override string SectionName => "Core Workflow";
        public override string Icon => "✏";
        public override int EstimatedMinutes => 2;
        public override string ConceptSummary => "Override the solver for exceptions";
        public override string ConceptExplanation =>
            "Real projects have exceptions. These commands let you override " +
            "the automatic solver when specific panels need different wiring.";
        public override string RealWorldContext =>
            "Common reasons to edit strings: a vent pipe blocks a panel " +
            "that was included, a permit reviewer requests a specific " +
            "wiring path, or you need to match an existing as-built layout.";

        // Generation must be done first (on-ramp path)
        public override List<string> SoftPrerequisiteIds => new List<string> { "string-generation" };

        /// <summary>
        /// Built lazily, so later reads return the same two step instances.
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
        /// The overview step comes before the optional hands-on step. The hands-on text tells the
        /// user to press Next to skip ahead.
        /// </summary>
        private List<IDemoStep> CreateSteps()
        {
            return new List<IDemoStep>
            {
                new EditingOverviewStep(),
                new HandsOnEditingStep()
            };
        }

        /// <summary>
        /// Sets no stats of its own. Any stats in the result come from the base implementation.
        /// </summary>
        public override ModuleCompletionData OnModuleCompleted(DemoStateV3 state)
        {
            var data = base.OnModuleCompleted(state);
            data.Headline = "Editing Tools Reviewed";
            data.NextTeaser = "Next: place inverters to connect your strings";
            return data;
        }

        #region Steps

        /// <summary>
        /// Step 1: Overview of string editing commands.
        /// </summary>
        private class EditingOverviewStep : BaseStep
        {
            public override int StepNumber => 1;
            public override string StepName => "EditingOverview";
            public override string Title => "Editing Commands Overview";

            public override string PrimaryButtonLabel => "Open Editing Toolbox";

            /// <summary>
            /// Replaces the primary action instead of running a command. The step is done once the
            /// toolbox window is shown.
            /// </summary>
            public override Task<bool> ExecutePrimaryAction(DemoState state)
            {
                // Set before the dialog opens, so the demo form is not brought back over the
                // toolbox while the user works in it.
                state.SuppressFormReshow = true;
                // A modeless dialog returns at once. A new toolbox instance is created on every
                // click, so repeated clicks can open several windows.
                Application.ShowModelessDialog(new StringEditingToolbox());
                // Reports success straight away because there is nothing to await, and the
                // dialog's outcome is not checked.
                return Task.FromResult(true);
            }

            public override string Explanation =>
                "Six commands for manual string editing:\n\n" +
                "• DELETESTRING - remove strings that need to be redrawn\n" +
                "• SINGLESTRING - connect ALL selected panels into one string\n" +
                "• MULTISTRING - create strings from selection using current string length\n" +
                "• FLIPSTRING - reverse a string's direction (affects lead polarity)\n" +
                "• ADDSTRING - add a new string to a specific group\n" +
                "• STRINGREBUILD - rebuild string polylines after panel edits";

            public override string DetailedHelp =>
                "SINGLESTRING is useful when you need all selected panels in one " +
                "string regardless of string length setting. MULTISTRING respects " +
                "the configured string length and creates as many strings as needed " +
                "from your selection.\n\n" +
                "FLIPSTRING matters for lead routing - the string's start and end " +
                "points determine where the positive and negative leads land, " +
                "which affects homerun cable lengths.";
        }

        /// <summary>
        /// Step 2: Hands-on practice with the editing toolbox.
        /// </summary>
        private class HandsOnEditingStep : BaseStep
        {
            public override int StepNumber => 2;
            public override string StepName => "HandsOnEditing";
            public override string Title => "Hands-On Editing (Optional)";

            /// <summary>
            /// Next keeps the base primary behaviour. Try Editing is the only button here that
            /// opens the toolbox.
            /// </summary>
            public override string PrimaryButtonLabel => "Next";
            public override string SecondaryButtonLabel => "Try Editing";
            /// <summary>
            /// Must be true for the secondary label above to have a visible button.
            /// </summary>
            public override bool ShowSecondaryButton => true;
            public override bool CanSkip => true;

            public override string Explanation =>
                "Open the String Editing Toolbox to try the commands on the demo drawing.\n\n" +
                "Click any command button in the toolbox to execute it, then click 'Done' " +
                "to return here.\n\n" +
                "This step is optional - click 'Next' to skip ahead.";

            public override string DetailedHelp =>
                "When to use SINGLESTRING vs MULTISTRING:\n\n" +
                "• SINGLESTRING - force all selected panels into exactly one " +
                "string (ignores string length setting)\n" +
                "• MULTISTRING - create multiple strings from selection, each " +
                "at the configured string length\n\n" +
                "FLIPSTRING is useful when leads land on the wrong side of a row, " +
                "causing unnecessarily long homerun cables.";

            /// <summary>
            /// Does the same work as the overview step's primary action, including setting the
            /// reshow-suppression flag before the toolbox opens.
            /// </summary>
            public override Task<bool> ExecuteSecondaryAction(DemoState state)
            {
                state.SuppressFormReshow = true;
                Application.ShowModelessDialog(new StringEditingToolbox());
                return Task.FromResult(true);
            }
        }

        #endregion
    }
}
