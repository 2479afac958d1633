/*
 * Defines the MPPT balancing lesson, a three-step module that requires inverter placement and is
 * offered on every track but one. It builds its steps lazily in a fixed order. The first and third
 * steps open the balancer through the same InverterBalance call, while the middle step only
 * explains how swaps are ranked and runs no command. Before the first step the drawing zooms to
 * Inverters. On completion the module sets only a headline and a teaser on the base data.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ObteVio.Demo.Steps;
using ObteVio.Demo.V3.Drawing;

namespace ObteVio.Demo.V3.Modules
{
    public class MpptBalancingModule : BaseModule
    {
        /// <summary>
        /// Cached step list, null until Steps is first read.
        /// </summary>
        private List<IDemoStep> _steps;

        public override string ModuleId => "mppt-balancing";
        public override string Title => "MPPT Balancing";
        public override string SectionName => "Core Workflow";
        public override string Icon => "⚖";
        public override int EstimatedMinutes => 3;

        public override string ConceptSummary =>
            "Redistribute strings for even MPPT loading";

        public override string ConceptExplanation =>
            "Unbalanced MPPTs mean uneven string counts across inputs. " +
            "If one MPPT channel has 12 panels and another has 8, the inverter can't independently track both at their best operating point.\n\n" +
            "The MPPT Balancer helps you redistribute strings so each MPPT handles a similar number of panels. " +
            "It shows efficiency ratings, suggests swaps, and lets you apply them with one click.";

        public override string RealWorldContext =>
            "In a real project, MPPT balancing is a quick check after inverter placement. " +
            "Most systems with even string counts are already balanced. The balancer is most " +
            "useful when panel groups have uneven string counts or when inverters serve strings " +
            "from multiple roof faces.";

        /// <summary>
        /// Matches the ModuleId of the inverter placement module, so this module opens only after
        /// inverters exist to balance.
        /// </summary>
        public override List<string> HardPrerequisiteIds =>
            new List<string> { "inverter-placement" };

        /// <summary>
        /// Returns a new empty list rather than null, so callers can enumerate it without a null
        /// check.
        /// </summary>
        public override List<string> SoftPrerequisiteIds => new List<string>();

        /// <summary>
        /// True for every DemoTrack value except the single one compared here.
        /// </summary>
        public override bool IsAvailable(DemoTrack track) =>
            track != DemoTrack.SolarEdge;

        public override List<IDemoStep> Steps
        {
            // Built on first read and reused afterward; list position is the zero-based stepIndex
            // that GetPreStepDrawingAction receives.
            get
            {
                if (_steps == null)
                    _steps = CreateSteps();
                return _steps;
            }
        }

        private List<IDemoStep> CreateSteps()
        {
            return new List<IDemoStep>
            {
                new OpenBalanceFormStep(),
                new UnderstandSwapsStep(),
                new ExecuteSwapStep()
            };
        }

        /// <summary>
        /// Only index 0, OpenBalanceFormStep, gets an action: a zoom to Inverters with 0.15. Every
        /// other index returns null, and post-step actions are not overridden in this module.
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
        /// Unlike the inverter module, this adds no stats and leaves the state untouched; only the
        /// headline and teaser of the base data change.
        /// </summary>
        public override ModuleCompletionData OnModuleCompleted(DemoStateV3 state)
        {
            var data = base.OnModuleCompleted(state);
            data.Headline = "MPPT Balancing Complete";
            data.NextTeaser = "Next: create schematic cable paths from strings to inverters";
            return data;
        }

        /// <summary>
        /// Introduces the MPPT balance form and its layout.
        /// </summary>
        private class OpenBalanceFormStep : BaseStep
        {
            public override int StepNumber => 1;
            public override string StepName => "OpenBalanceForm";
            public override string Title => "Open Balance Form";

            public override string Explanation =>
                "Open the MPPT Balancer to review string distribution across inverter inputs.\n\n" +
                "The form shows:\n\n" +
                "• Efficiency rating for each inverter\n" +
                "• Wasted panel capacity per MPPT\n" +
                "• Suggested string swaps to improve balance\n\n" +
                "Color coding:\n\n" +
                "• **Green rows**: Balanced, efficiency ≥ 100%\n" +
                "• **Yellow rows**: Some waste, efficiency ≥ 95%\n" +
                "• **Red rows**: Significant waste, efficiency < 95%";

            /// <summary>
            /// The ratio quoted here is display text; no efficiency is computed in this step.
            /// </summary>
            public override string DetailedHelp =>
                "The status icon shows ✓ (balanced) or ! (unbalanced). " +
                "Efficiency is calculated as MaxPanels / TotalSlots per MPPT.";

            public override string CommandToExecute => "INVBALANCE";
            public override string PrimaryButtonLabel => "Open Balancer";
            public override string SecondaryButtonLabel => "Skip";
            public override bool ShowSecondaryButton => true;
            public override bool CanSkip => true;

            public override Task<bool> ExecutePrimaryAction(DemoState state)
            {
                // Returns true without inspecting the command's outcome.
                ExecuteCommand(c => c.InverterBalance());
                return Task.FromResult(true);
            }
        }

        /// <summary>
        /// Explains how swap suggestions are ranked.
        /// </summary>
        private class UnderstandSwapsStep : BaseStep
        {
            /// <summary>
            /// A read-only step: it overrides neither a command nor a primary action, and it cannot
            /// be skipped through a secondary button, so Continue is its only way forward.
            /// </summary>
            public override int StepNumber => 2;
            public override string StepName => "UnderstandSwaps";
            public override string Title => "Understanding Swap Suggestions";

            public override string Explanation =>
                "The swap suggestion list ranks possible string moves by benefit:\n\n" +
                "• **Best tier** (bright green): Both MPPTs improve AND homerun length decreases\n" +
                "• **Good tier** (light green): Both MPPTs improve (homerun may increase)\n" +
                "• **Normal tier**: Trade-off - one improves, one may worsen\n\n" +
                "Each suggestion shows:\n\n" +
                "• Net efficiency improvement\n" +
                "• Homerun length change (ft)\n" +
                "• DC/AC ratio impact";

            public override string DetailedHelp =>
                "You can also perform manual swaps: click a source string, click a target MPPT, " +
                "then use the swap button. The Auto-Balance feature applies the best available swaps in sequence " +
                "until no further improvement is possible.";

            public override string PrimaryButtonLabel => "Continue";
        }

        /// <summary>
        /// Shows how to apply or undo a swap using the balancer form.
        /// </summary>
        private class ExecuteSwapStep : BaseStep
        {
            /// <summary>
            /// Has no CommandToExecute override, yet its primary action makes the same call as step
            /// 1, so the balancer can be opened here even when step 1 was skipped.
            /// </summary>
            public override int StepNumber => 3;
            public override string StepName => "ExecuteSwap";
            public override string Title => "Execute a Swap";

            public override string Explanation =>
                "Try applying a swap from the suggestions list.\n\n" +
                "1. Click a suggested swap in the list\n" +
                "2. Click **Apply Swap** to execute it\n" +
                "3. Watch the efficiency ratings update\n\n" +
                "You can undo swaps using the swap history. Or use **Auto-Balance** to apply all beneficial swaps at once.";

            public override string DetailedHelp =>
                "After swapping, the before/after efficiency comparison updates in real time. " +
                "Close the form when you're satisfied with the balance.";

            public override string PrimaryButtonLabel => "Open Balancer";
            public override string SecondaryButtonLabel => "Skip";
            public override bool ShowSecondaryButton => true;
            public override bool CanSkip => true;

            public override Task<bool> ExecutePrimaryAction(DemoState state)
            {
                ExecuteCommand(c => c.InverterBalance());
                return Task.FromResult(true);
            }
        }
    }
}
