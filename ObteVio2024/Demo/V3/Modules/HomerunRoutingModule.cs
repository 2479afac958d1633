/*
 * Defines the homerun tutorial module. Unlike the text-only modules, it runs the HOMERUNS command,
 * checks the drawing afterwards, opens an adjusting toolbox on request and supplies drawing
 * actions around its first step. Its hooks take a zero-based stepIndex, while its nested steps
 * carry one-based StepNumber values. Prerequisite and invalidation lists tie it to other modules
 * by id. OnModuleCompleted counts the homeruns in the drawing and writes that count both into the
 * completion data and into the shared DemoStateV3.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ObteVio;
using ObteVio.Demo.Steps;
using ObteVio.Demo.V3.Drawing;

namespace ObteVio.Demo.V3.Modules
{
    /// <summary>
    /// Module: Homerun Routing — generating and adjusting cable paths
    /// </summary>
    public class HomerunRoutingModule : BaseModule
    {
        /// <summary>
        /// Cache for the step list, filled on the first read of Steps.
        /// </summary>
        private List<IDemoStep> _steps;

        public override string ModuleId => "homerun-routing";
        public override string Title => "Homerun Routing";
        public override string SectionName => "Core Workflow";
        public override string Icon => "─";
        public override int EstimatedMinutes => 3;
        public override string ConceptSummary => "Schematic cable paths from strings to inverters";
        public override string ConceptExplanation =>
            "Homeruns are SCHEMATIC cable paths for measuring circuit lengths - not physical cable routing. " +
            "They connect string endpoints to inverters so Branch can calculate the total cable length for each circuit.\n\n" +
            "Cable length determines wire gauge for voltage drop compliance per NEC. " +
            "The trunk is the shared path from the inverter; branches split off to individual strings.";
        public override string RealWorldContext =>
            "In a real project, homeruns give you accurate circuit lengths for cable sizing and material takeoffs. " +
            "The schematic paths can be adjusted to better represent actual conduit routing when the direct path isn't realistic.";
        /// <summary>
        /// Each of these three lists is built anew on every read, so a caller that changes a
        /// returned list does not affect what the module reports next time.
        /// </summary>
        public override List<string> HardPrerequisiteIds => new List<string> { "inverter-placement" };
        public override List<string> SoftPrerequisiteIds => new List<string> { "mppt-balancing" };
        public override List<string> InvalidatesModuleIds => new List<string> { "central-inverters", "cable-export" };

        /// <summary>
        /// Builds the list once and then returns the same instance, which keeps each stepIndex
        /// pointing at the same step object.
        /// </summary>
        public override List<IDemoStep> Steps
        {
            get
            {
                if (_steps == null)
                {
                    _steps = CreateSteps();
                }
                return _steps;
            }
        }

        private List<IDemoStep> CreateSteps()
        {
            // Indexes 0 to 2 in this list are the stepIndex values that the drawing-action hooks
            // test. Index 0 is CreateHomerunsStep, so moving it changes which step gets the zoom
            // and flash.
            return new List<IDemoStep>
            {
                new CreateHomerunsStep(),
                new UnderstandTrunkBranchStep(),
                new AdjustHomerunsStep()
            };
        }

        /// <summary>
        /// Only stepIndex 0 gets a pre-step action, which zooms to the Inverters name. Every other
        /// index returns null.
        /// </summary>
        public override DrawingAction GetPreStepDrawingAction(int stepIndex)
        {
            if (stepIndex == 0)
            {
                return DrawingAction.ZoomTo("Inverters", 0.15);
            }
            return null;
        }

        /// <summary>
        /// Likewise, only stepIndex 0 gets a post-step action: a sequence that first zooms to
        /// HOMERUN-TRUNK and then flashes it. That is the name the step 2 text gives for the trunk
        /// layer.
        /// </summary>
        public override DrawingAction GetPostStepDrawingAction(int stepIndex)
        {
            if (stepIndex == 0)
            {
                // After homeruns are created, show them
                return DrawingAction.Sequence(
                    DrawingAction.ZoomTo("HOMERUN-TRUNK", 0.15),
                    DrawingAction.Flash("HOMERUN-TRUNK", 3)
                );
            }
            return null;
        }

        /// <summary>
        /// Takes the base data first, then reads the count from the drawing once and reuses it for
        /// the headline, the stat and the shared state so all three agree. For example, with 12
        /// homeruns the headline reads "12 Homerun Cables Created" and Stats["Homeruns"] is "12".
        /// </summary>
        public override ModuleCompletionData OnModuleCompleted(DemoStateV3 state)
        {
            var result = base.OnModuleCompleted(state);

            int homerunCount = DrawingValidationHelper.CountHomeruns();
            result.Headline = $"{homerunCount} Homerun Cables Created";
            result.Stats["Homeruns"] = homerunCount.ToString();

            // Stores the count on the shared demo state, so it outlives this completion result. It
            // reflects the drawing at completion time, not later edits.
            state.TotalHomeruns = homerunCount;

            result.NextTeaser = "Next: add a central inverter for two-level collection";

            return result;
        }

        /// <summary>
        /// Step 1: Create Homeruns
        /// </summary>
        private class CreateHomerunsStep : BaseStep
        {
            public override int StepNumber => 1;
            public override string StepName => "CreateHomeruns";
            public override string Title => "Create Homeruns";
            /// <summary>
            /// This step both names HOMERUNS as its command and calls Homeruns directly in
            /// ExecutePrimaryAction below.
            /// </summary>
            public override string CommandToExecute => "HOMERUNS";
            public override string PrimaryButtonLabel => "Create Homeruns";
            public override bool RequiresValidation => true;

            public override string Explanation =>
                "Create schematic cable paths from string endpoints to inverters.\n\n" +
                "Branch draws trunk and branch polylines representing each circuit's cable path. " +
                "These are used to measure circuit lengths for cable sizing.\n\n" +
                "⚠ Only strings assigned to placed inverters get homeruns. " +
                "If you add more inverters later, re-run HOMERUNS.";

            public override string DetailedHelp =>
                "Homeruns connect to both ends of each string " +
                "(positive and negative leads). The trunk is the shared path from the inverter; " +
                "branches split off to individual string endpoints.";

            /// <summary>
            /// Hands the Homeruns call to ExecuteCommand and returns an already completed task with
            /// true. The returned value does not report whether the command produced anything; that
            /// check is left to Validate.
            /// </summary>
            public override Task<bool> ExecutePrimaryAction(DemoState state)
            {
                ExecuteCommand(cmd => cmd.Homeruns());
                return Task.FromResult(true);
            }

            /// <summary>
            /// Runs the drawing check anew on each call and keeps only the IsValid flag.
            /// </summary>
            public override bool Validate(DemoState state)
            {
                return DrawingValidationHelper.ValidateHomeruns().IsValid;
            }

            /// <summary>
            /// Calls the same validation again rather than reusing Validate's result, so the
            /// message describes the drawing as it is when the message is requested.
            /// </summary>
            public override string GetErrorMessage(DemoState state)
            {
                return DrawingValidationHelper.ValidateHomeruns().Message;
            }
        }

        /// <summary>
        /// Step 2: Understand Trunk and Branch Topology
        /// </summary>
        private class UnderstandTrunkBranchStep : BaseStep
        {
            public override int StepNumber => 2;
            public override string StepName => "UnderstandTrunkBranch";
            public override string Title => "Understand Trunk/Branch Topology";
            /// <summary>
            /// Names HOMERUNOPTIONS as its command, does not override ExecutePrimaryAction, and is
            /// one of two skippable steps in this module.
            /// </summary>
            public override string CommandToExecute => "HOMERUNOPTIONS";
            public override string PrimaryButtonLabel => "Open Homerun Options";
            public override bool CanSkip => true;

            public override string Explanation =>
                "Homerun cables use a tree structure:\n\n" +
                "• **Trunk**: The shared cable path from the inverter outward. Drawn on the HOMERUN-TRUNK layer.\n\n" +
                "• **Branch**: Individual cable runs that split from the trunk to each string endpoint. " +
                "Drawn on the HOMERUN-BRANCH layer.\n\n" +
                "The total circuit length is trunk + branch for each string. " +
                "This determines wire gauge for voltage drop calculations.";

            public override string DetailedHelp =>
                "HOMERUNOPTIONS controls routing behavior including trunk grouping and branch connection style. " +
                "These settings affect how homeruns are generated but can be changed and re-run at any time.";
        }

        /// <summary>
        /// Step 3: Adjust Homeruns (Optional)
        /// </summary>
        private class AdjustHomerunsStep : BaseStep
        {
            public override int StepNumber => 3;
            public override string StepName => "AdjustHomeruns";
            public override string Title => "Adjust Homeruns (Optional)";
            /// <summary>
            /// Next is the primary label, and the toolbox sits behind the secondary button, which
            /// ShowSecondaryButton turns on. CanSkip is set as well, matching the Optional in the
            /// title.
            /// </summary>
            public override string PrimaryButtonLabel => "Next";
            public override string SecondaryButtonLabel => "Try Adjusting";
            public override bool ShowSecondaryButton => true;
            public override bool CanSkip => true;

            public override string Explanation =>
                "Fine-tune homerun routing with 4 operations:\n\n" +
                "• **Move Segment**: Drag a trunk segment perpendicular to slide it\n" +
                "• **Angle Vertex**: Drag a vertex freely to create angled routing\n" +
                "• **Insert Vertex**: Add a waypoint along a segment\n" +
                "• **Delete Vertex**: Remove a waypoint to simplify routing\n\n" +
                "Adjustments make cable length calculations more accurate when the direct path " +
                "doesn't represent actual conduit routing.";

            public override string DetailedHelp =>
                "The toolbox provides dedicated buttons for each operation. Click Done to return to the demo when finished.";

            /// <summary>
            /// Sets SuppressFormReshow on the shared state before opening the toolbox. It then
            /// returns a completed true task at once, because a modeless dialog does not block and
            /// the toolbox stays open after this method returns.
            /// </summary>
            public override Task<bool> ExecuteSecondaryAction(DemoState state)
            {
                state.SuppressFormReshow = true;
                // A new toolbox instance is created on each click of the secondary button. The
                // Done button described in DetailedHelp is the way back to the demo.
                var toolbox = new HomerunAdjustingToolbox();
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(toolbox);
                return Task.FromResult(true);
            }
        }
    }
}
