/*
 * Defines the optimizer sizing lesson, a four-step module offered on every track, with string
 * sizing as a soft prerequisite only. Every step is explanatory: none overrides a command or a
 * primary action, and each one shows a Continue button. The module adds no drawing actions. On
 * completion it reports a headline, a fixed topic count and a teaser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObteVio.Demo.Steps;
using ObteVio.Demo.V3.Drawing;

namespace ObteVio.Demo.V3.Modules
{
    public class OptimizerSizingModule : BaseModule
    {
        /// <summary>
        /// Cached step list, null until Steps is first read.
        /// </summary>
        private List<IDemoStep> _steps;

        public override string ModuleId => "optimizer-sizing";
        public override string Title => "Optimizer Sizing";
        public override string SectionName => "Hardware & Sizing";
        public override string Icon => "⬩";
        public override int EstimatedMinutes => 4;

        public override string ConceptSummary => "Optimizer-based sizing for SolarEdge systems";

        public override string ConceptExplanation =>
            "SolarEdge systems use optimizers that regulate DC output to a fixed string voltage. " +
            "This changes the sizing constraint from voltage-based (NEC 690.7) to power-based (optimizer datasheet limits). " +
            "The sizing engine calculates the allowable range based on those limits.";

        public override string RealWorldContext =>
            "Longer strings mean fewer conduit runs. On large projects, the material and labor savings can be significant.";

        /// <summary>
        /// Only a soft prerequisite is declared; this module names nothing as a hard prerequisite.
        /// </summary>
        public override List<string> SoftPrerequisiteIds =>
            new List<string> { "string-sizing" };

        /// <summary>
        /// Returns true for every track, unlike the MPPT module, which excludes one.
        /// </summary>
        public override bool IsAvailable(DemoTrack track) => true;

        public override List<IDemoStep> Steps
        {
            // Built on first read, then the same list and instances are returned.
            get
            {
                if (_steps == null)
                    _steps = CreateSteps();
                return _steps;
            }
        }

        /// <summary>
        /// The four entries here are what the literal 'Topics covered' stat in OnModuleCompleted
        /// counts. Adding or removing a step means changing that string to match, because it is not
        /// derived from the list.
        /// </summary>
        private List<IDemoStep> CreateSteps()
        {
            return new List<IDemoStep>
            {
                new AutoSelectionLogicStep(),
                new ResultFormStep(),
                new StringLengthSliderStep(),
                new MakingTheTradeOffStep()
            };
        }

        /// <summary>
        /// The headline, stat and teaser are fixed text. No drawing is counted and no field of
        /// state is written, unlike the inverter module.
        /// </summary>
        public override ModuleCompletionData OnModuleCompleted(DemoStateV3 state)
        {
            var data = base.OnModuleCompleted(state);
            data.Headline = "Optimizer Sizing Complete";
            data.Stats["Topics covered"] = "4";
            data.NextTeaser = "Next: understand how cable export data feeds sizing calculations";
            return data;
        }

        /// <summary>
        /// Explains how Branch selects optimizer models based on module specs.
        /// </summary>
        private class AutoSelectionLogicStep : BaseStep
        {
            /// <summary>
            /// Step numbers 1 to 4 follow the list order in CreateSteps.
            /// </summary>
            public override int StepNumber => 1;
            public override string StepName => "AutoSelectionLogic";
            public override string Title => "Auto-Selection Logic";

            /// <summary>
            /// The selection rule described here, smallest model first and the first whose limits
            /// cover the module's Isc and Pmax, is explanatory text only; no sizing code runs in
            /// this step.
            /// </summary>
            public override string Explanation =>
                "Three optimizer families:\n\n" +
                "• S-Series - residential, one module per optimizer\n" +
                "• P-Series - commercial, one module per optimizer\n" +
                "• H-Series (TerraMax) - utility-scale, two modules per optimizer\n\n" +
                "The family is inferred from the inverter model. Auto-select loops from the smallest " +
                "to the largest model in the family, selecting the first one where the module's Isc and Pmax " +
                "are within the optimizer's rated limits.";

            /// <summary>
            /// The quoted rejection note is sample text; its figures are not calculated anywhere in
            /// this class.
            /// </summary>
            public override string DetailedHelp =>
                "Per NEC 690.8(A), the continuous current check uses Isc × 1.25. If a smaller optimizer is rejected, " +
                "the Notes field explains why - for example:\n\n" +
                "'H1300 rejected: Isc×1.25=20.75A exceeds max 18A per NEC 690.8(A)'\n\n" +
                "This follows Contoso's Engineering Transparency Standard: show the calculation, cite the code reference, " +
                "explain why alternatives were ruled out.";

            /// <summary>
            /// Continue is the only action this step offers; CanSkip and the secondary button keep
            /// their base values.
            /// </summary>
            public override string PrimaryButtonLabel => "Continue";
        }

        /// <summary>
        /// Explains the result form layout for optimizer sizing.
        /// </summary>
        private class ResultFormStep : BaseStep
        {
            public override int StepNumber => 2;
            public override string StepName => "ResultForm";
            public override string Title => "Understanding the Result Form";

            /// <summary>
            /// Describes the form's sections only; nothing in this class opens or fills the form.
            /// </summary>
            public override string Explanation =>
                "The result form layout:\n\n" +
                "• Hero panel - string length range (e.g., '5-8 optimizers per string') or 'INCOMPATIBLE' in red if no valid configuration exists.\n" +
                "• Recommended value - green label showing the suggested point in the range.\n" +
                "• Optimizer card - model, family, max input power, max Isc, modules per optimizer, datasheet link.\n" +
                "• Power summary - power per string at recommended length, max connected and continuous limits.\n" +
                "• Traditional Voc reference - grayed out, showing the NEC 690.7 value for comparison (not applicable for optimizer systems).";

            public override string DetailedHelp =>
                "The 'INCOMPATIBLE' state means no string length in the allowable range satisfies all constraints simultaneously. " +
                "This typically happens when the module's power or current exceeds every optimizer model in the family.";

            public override string PrimaryButtonLabel => "Continue";
        }

        /// <summary>
        /// Explains the string length slider and how it affects power utilization.
        /// </summary>
        private class StringLengthSliderStep : BaseStep
        {
            public override int StepNumber => 3;
            public override string StepName => "StringLengthSlider";
            public override string Title => "The String Length Slider";

            /// <summary>
            /// The utilization formulas are display text. By the stated formula, a 6000 W string
            /// against a 7500 W continuous limit reads 6000 / 7500 × 100 = 80%.
            /// </summary>
            public override string Explanation =>
                "The slider lets you explore how string length affects key metrics:\n\n" +
                "• Optimizers & Modules - count at this string length\n" +
                "• String Power - total watts for this string length\n" +
                "• Continuous Utilization % - StringPower / MaxContinuousPower × 100\n" +
                "• Connected Utilization % - StringPower / MaxConnectedPower × 100\n" +
                "• Clipping Indicator - green (within limits), amber (80-95%), red (exceeds continuous - power will be clipped)\n" +
                "• Strings/Inverter - how many strings needed at this length\n" +
                "• Homerun Savings % - relative to minimum string length";

            public override string DetailedHelp =>
                "The power bar visualization shows your position relative to the continuous limit (amber dashed line) " +
                "and the connected limit (right edge). Staying below the continuous line avoids clipping during sustained peak production.";

            public override string PrimaryButtonLabel => "Continue";
        }

        /// <summary>
        /// Summarizes the trade-off the sizing slider represents.
        /// </summary>
        private class MakingTheTradeOffStep : BaseStep
        {
            public override int StepNumber => 4;
            public override string StepName => "MakingTheTradeOff";
            public override string Title => "Making the Trade-Off";

            /// <summary>
            /// Closes the module's sequence of explanations; like the three steps before it, it
            /// runs no command.
            /// </summary>
            public override string Explanation =>
                "The slider shows how string length affects string count and power utilization. Your engineer makes the trade-off.\n\n" +
                "Shorter strings mean more strings, more conduits, and more labor - but no clipping. " +
                "Longer strings mean fewer strings and lower balance-of-system cost, but power may be clipped during peak hours.\n\n" +
                "The sizing engine calculates the allowable range. You pick where in that range to land.";

            /// <summary>
            /// The savings figure is illustrative text; the recommended value it mentions is not
            /// computed in this module.
            /// </summary>
            public override string DetailedHelp =>
                "A 3% homerun savings on a 500-string project can mean meaningful reductions in conduit and labor costs. " +
                "The recommended value balances string length against the continuous power limit.";

            public override string PrimaryButtonLabel => "Continue";
        }
    }
}
