/*
 * Defines a three-step tutorial module in which the user creates panel groups with a drawing
 * command, reads the group labels, and can then move panels between groups. The step list is built
 * on the first read of Steps and reused after that. Before the first step, the drawing is saved
 * under a name and zoomed to extents. After that step, the view zooms to the "Panel Group" targets
 * and flashes them. On completion, the group count is read from the drawing, put into the headline
 * and stats, and stored on the shared state.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using ObteVio.Demo.Steps;
using ObteVio.Demo.V3.Drawing;
using ObteVio.Demo.V3.Visualization;
using ObteVio;

namespace ObteVio.Demo.V3.Modules
{
    /// <summary>
    /// Module: Panel Groups - Organizing panels into wiring groups (~3 min)
    /// </summary>
    public class PanelGroupsModule : BaseModule
    {
        public override string ModuleId => "panel-groups";
        public override string Title => "Panel Groups";
        public override string SectionName => "Core Workflow";
        public override string Icon => "◫";
        public override int EstimatedMinutes => 3;
        public override string ConceptSummary => "Organize panels into wiring neighborhoods";
        public override string ConceptExplanation => @"Panel groups are 'wiring neighborhoods.' Panels in different groups never share a string. Groups typically map to different roof faces or independent array sections.

The +/- labels show how many panels to add or remove for even string counts.";
        public override string RealWorldContext => "In a real project, panel groups usually follow physical boundaries - separate roof faces, distinct array sections, or areas served by different inverters. Getting groups right is the foundation for clean stringing.";

        /// <summary>
        /// Each read builds a new list, so a caller that changes the returned list does not change
        /// what the module reports next time.
        /// </summary>
        public override List<string> HardPrerequisiteIds => new List<string> { "project-setup" };
        /// <summary>
        /// Each read returns a fresh list of the seven module ids this module names as invalidated;
        /// the list is not shared between calls.
        /// </summary>
        public override List<string> InvalidatesModuleIds => new List<string>
        {
            "string-generation", "string-editing", "inverter-placement",
            "mppt-balancing", "homerun-routing", "central-inverters", "cable-export"
        };

        /// <summary>
        /// Null until Steps is first read; after that it holds the one list every later read
        /// returns.
        /// </summary>
        private List<IDemoStep> _steps;
        public override List<IDemoStep> Steps
        {
            // The first get builds the steps and later gets return the same instances, so any
            // state a step keeps stays with it for the life of the module.
            get { if (_steps == null) _steps = CreateSteps(); return _steps; }
        }

        private List<IDemoStep> CreateSteps()
        {
            // List order sets the zero-based step indexes that the drawing-action methods below
            // test: index 0 is the create step, 1 the labels step, 2 the adjust step.
            return new List<IDemoStep>
            {
                new CreatePanelGroupsStep(),
                new UnderstandLabelsStep(),
                new AdjustPanelsStep()
            };
        }

        /// <summary>
        /// Only index 0 gets an action; every other index returns null, which means no drawing
        /// action for that step.
        /// </summary>
        public override DrawingAction GetPreStepDrawingAction(int stepIndex)
        {
            // The save is sequenced before the zoom to extents, so the named snapshot holds the
            // drawing as it was before the grouping command runs.
            if (stepIndex == 0)
                return DrawingAction.Sequence(DrawingAction.Save("pre_groups"), DrawingAction.Extents());
            return null;
        }

        public override DrawingAction GetPostStepDrawingAction(int stepIndex)
        {
            // The zoom is ordered before the flash, so the "Panel Group" targets are in view when
            // they flash.
            if (stepIndex == 0)
                return DrawingAction.Sequence(DrawingAction.ZoomTo("Panel Group", 0.15), DrawingAction.Flash("Panel Group", 3));
            return null;
        }

        public override ModuleCompletionData OnModuleCompleted(DemoStateV3 state)
        {
            // The base data is built first and then extended, so the headline and teaser set here
            // replace any the base supplied.
            var completion = base.OnModuleCompleted(state);
            // The count is read from the drawing at completion time, not taken from the step's
            // validation result. For example, 4 groups gives the headline "4 Panel Groups Created"
            // and the stat "4".
            int groupCount = DrawingValidationHelper.CountPanelGroups();
            completion.Headline = $"{groupCount} Panel Groups Created";
            completion.Stats["Panel groups"] = groupCount.ToString();
            // Later modules can read the count from the shared state without recounting the
            // drawing.
            state.TotalPanelGroups = groupCount;
            completion.NextTeaser = "Next: generate string connections that minimize row jumps";
            return completion;
        }

        #region Steps

        /// <summary>
        /// The only step here that both runs a command and requires validation; the module cannot
        /// tell whether grouping worked until Validate runs.
        /// </summary>
        private class CreatePanelGroupsStep : BaseStep
        {
            public override int StepNumber => 1;
            public override string StepName => "CreatePanelGroups";
            public override string Title => "Create Panel Groups";
            public override string CommandToExecute => "PANELGROUPCREATE";
            public override string PrimaryButtonLabel => "Create Groups";
            public override bool RequiresValidation => true;
            public override string Explanation => @"PANELGROUPCREATE detects all panels in your drawing and organizes them into groups by proximity and alignment.

Each group gets a colored outline and a label showing the +/- panel count for even string lengths.";
            public override string DetailedHelp => @"Running PANELGROUPCREATE again deletes ALL existing panel groups, strings, and inverter assignments. Only re-run this if you need to start over.";

            public override Task<bool> ExecutePrimaryAction(DemoState state)
            {
                // The command is started through ExecuteCommand, and true is returned whatever the
                // command does; Validate decides whether the step actually succeeded.
                ExecuteCommand(cmd => cmd.LeafMatrixGenStandard());
                return Task.FromResult(true);
            }

            public override bool Validate(DemoState state)
            {
                // ObjectCount is written to the state even when the result is invalid, so
                // NumPanelGroups always reflects the last check.
                var result = DrawingValidationHelper.ValidatePanelGroups();
                state.NumPanelGroups = result.ObjectCount;
                return result.IsValid;
            }

            /// <summary>
            /// Validation runs again here rather than reusing the earlier result, so the message
            /// matches the drawing as it is now.
            /// </summary>
            public override string GetErrorMessage(DemoState state) => DrawingValidationHelper.ValidatePanelGroups().Message;
        }

        /// <summary>
        /// Shows text only: it names no command and does not override the primary action.
        /// </summary>
        private class UnderstandLabelsStep : BaseStep
        {
            public override int StepNumber => 2;
            public override string StepName => "UnderstandLabels";
            public override string Title => "Understand +/- Labels";
            public override string PrimaryButtonLabel => "Continue";
            public override string Explanation => @"Each panel group header shows a +/- number:

• '+3' means you can add 3 panels for an even string count
• '-2' means removing 2 panels would give even strings
• '0' means the group already has a perfect string count

Even string counts mean every string in the group has the same number of panels - no short strings wasting capacity.";
            public override string DetailedHelp => @"The +/- calculation uses your configured string length. If you change the string length in settings, the +/- values will change too.

MaxPanelGap controls how far apart panels can be and still be grouped together. AlignmentTolerance controls how misaligned panels can be.";
        }

        /// <summary>
        /// The optional step: CanSkip together with a visible "Skip" secondary button lets the user
        /// pass it without changing any group.
        /// </summary>
        private class AdjustPanelsStep : BaseStep
        {
            public override int StepNumber => 3;
            public override string StepName => "AdjustPanels";
            public override string Title => "Adjust Panels (Optional)";
            public override string CommandToExecute => "ADDPANEL";
            public override string PrimaryButtonLabel => "Add/Remove Panels";
            public override string SecondaryButtonLabel => "Skip";
            public override bool ShowSecondaryButton => true;
            public override bool CanSkip => true;
            public override string Explanation => @"Transfer panels between groups to achieve even string counts.

Two modes:

• Claim - select existing panels to move between groups
• Place - click to insert new panels at valid grid positions

You can also use REMOVEPANEL to exclude individual panels from a group.";
            public override string DetailedHelp => "This step is optional. Balanced groups result in more efficient string utilization, but the solver handles uneven groups gracefully.";

            public override Task<bool> ExecutePrimaryAction(DemoState state)
            {
                // Starts the panel-add command and reports true at once; this step does not
                // override Validate, so nothing here checks the groups afterwards.
                ExecuteCommand(cmd => cmd.PanelGroupAddCmd());
                return Task.FromResult(true);
            }
        }

        #endregion
    }
}
