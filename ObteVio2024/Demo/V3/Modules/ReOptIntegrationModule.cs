/*
 * Defines a four-step informational module about lifecycle financial results. The first step names
 * a command and can be skipped; the other three only present text. None of the steps overrides the
 * primary action or Validate. The step list is built on the first read of Steps and reused. On
 * completion, the module adds a fixed headline, one fixed stat and a teaser to the base completion
 * data.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using ObteVio.Demo.Steps;
using ObteVio.Demo.V3.Drawing;
using ObteVio;

namespace ObteVio.Demo.V3.Modules
{
    /// <summary>
    /// Module: NREL ReOpt Integration - Lifecycle financial metrics (~4 min)
    /// </summary>
    public class ReOptIntegrationModule : BaseModule
    {
        public override string ModuleId => "reopt-integration";
        public override string Title => "NREL ReOpt Integration";
        public override string SectionName => "Optimization";
        public override string Icon => "📈";
        public override int EstimatedMinutes => 4;
        public override string ConceptSummary => "NREL ReOpt lifecycle financial metrics";
        public override string ConceptExplanation => @"NREL's ReOpt API returns lifecycle financial metrics based on your project costs - net present value, payback period, and internal rate of return. Leaf passes your project data to the NREL API.";
        public override string RealWorldContext => "ReOpt results help validate project economics before construction. Run it on multiple design profiles to compare which option delivers the best financial return.";

        /// <summary>
        /// A new single-item list on each read; this module has a soft prerequisite only, with no
        /// hard prerequisite or invalidation list.
        /// </summary>
        public override List<string> SoftPrerequisiteIds => new List<string> { "cable-export" };

        /// <summary>
        /// Null until Steps is first read, then it holds the list every later read returns.
        /// </summary>
        private List<IDemoStep> _steps;
        public override List<IDemoStep> Steps
        {
            // The first get builds all four steps and later gets return the same instances.
            get { if (_steps == null) _steps = CreateSteps(); return _steps; }
        }

        private List<IDemoStep> CreateSteps()
        {
            // List order sets the step order: cost input, API and results, chart, then profiles.
            return new List<IDemoStep>
            {
                new ProjectCostsInputStep(),
                new ApiAndResultsStep(),
                new CashflowChartStep(),
                new MultiProfileIntegrationStep()
            };
        }

        public override ModuleCompletionData OnModuleCompleted(DemoStateV3 state)
        {
            // The base data is built first, so the headline and teaser set here replace any the
            // base supplied.
            var completion = base.OnModuleCompleted(state);
            completion.Headline = "NREL ReOpt Integration Complete";
            // A fixed string equal to the six metrics listed in the API step's text; it is not
            // computed from any returned result.
            completion.Stats["Financial metrics"] = "6";
            completion.NextTeaser = "Next: learn how to use Leaf on your own drawings";
            return completion;
        }

        #region Steps

        /// <summary>
        /// The only step here that names a command; CanSkip lets the user move on without opening
        /// the cost form, and the button behaviour is inherited.
        /// </summary>
        private class ProjectCostsInputStep : BaseStep
        {
            public override int StepNumber => 1;
            public override string StepName => "ProjectCostsInput";
            public override string Title => "Project Costs Input";
            public override string CommandToExecute => "REOPT";
            public override string PrimaryButtonLabel => "Open ReOpt";
            public override bool CanSkip => true;
            public override string Explanation => @"The REOPT command opens the project costs form with four input sections:

• Wire Costs - 4 rows for different wire sizes: enter Size, Length (from cable export), Cost/ft. Total auto-calculates.
• Equipment Costs - inverter count × unit cost, panel count × unit cost. Totals auto-calculate.
• Cost Summary - hardware costs (auto-summed), other projected costs (labor, permits, etc.), total project cost.
• Design Profile - if profiles exist, select which profile to associate the results with.";
            public override string DetailedHelp => "Wire lengths come from CABLEEXPORT. Enter your actual per-foot costs for each wire gauge used in the project. Equipment costs should reflect your actual purchase prices, not list prices.";
        }

        /// <summary>
        /// Text only: it describes the request and polling but runs nothing itself, so the timing
        /// it quotes is not enforced here.
        /// </summary>
        private class ApiAndResultsStep : BaseStep
        {
            public override int StepNumber => 2;
            public override string StepName => "ApiAndResults";
            public override string Title => "API & Results";
            public override string PrimaryButtonLabel => "Continue";
            public override string Explanation => @"Clicking 'Run ReOpt' sends your project data to NREL's ReOpt API:

• POST job → poll results (up to 24 retries × 3 seconds)

Six financial metrics are returned:

1. ICI - Initial Capital Investment after incentives
2. LCC - Lifecycle Capital Costs over analysis period
3. LOM - Lifecycle O&M Costs
4. NPV - Net Present Value (positive = profitable)
5. SPY - Simple Payback in Years
6. IRR - Internal Rate of Return (%)";
            public override string DetailedHelp => "NPV is the single most important metric: a positive NPV means the project generates more value than it costs over the analysis period. SPY tells you when the investment breaks even. IRR lets you compare against alternative investments.";
        }

        /// <summary>
        /// Text only; it names no command and draws no chart.
        /// </summary>
        private class CashflowChartStep : BaseStep
        {
            public override int StepNumber => 3;
            public override string StepName => "CashflowChart";
            public override string Title => "Cashflow Chart";
            public override string PrimaryButtonLabel => "Continue";
            public override string Explanation => @"The cashflow chart visualizes the project's financial trajectory:

• X-axis: Year (0 through analysis period, typically 20-25 years)
• Y-axis: Cumulative cashflow ($)
• Blue line - cumulative net cashflows with circle markers per year
• Gray dashed line - zero (break-even reference)
• Green dashed line - breakeven year (where blue crosses zero)

Title shows 'Cashflow (Payback: X.X yrs)'. Below zero means still paying off the investment. Above zero means cumulative profit.";
            public override string DetailedHelp => "A steep blue line means fast payback. A flat line means energy savings barely cover ongoing costs. If the blue line never crosses zero within the analysis period, the project does not pay back under current assumptions.";
        }

        /// <summary>
        /// The last step; it is text only and reads or writes no profile data.
        /// </summary>
        private class MultiProfileIntegrationStep : BaseStep
        {
            public override int StepNumber => 4;
            public override string StepName => "MultiProfileIntegration";
            public override string Title => "Multi-Profile Integration";
            public override string PrimaryButtonLabel => "Continue";
            public override string Explanation => @"ReOpt results are saved to the active design profile via ReOptSnapshot. When you switch profiles, previous results are preserved.

This lets you run ReOpt on multiple design options - different inverters, different layouts, different string configurations - and compare financial outcomes side by side.";
            public override string DetailedHelp => "Each profile stores its own complete set of ReOpt inputs and results. Changing costs or re-running ReOpt on one profile does not affect other profiles. Use this to present clients with a financial comparison table across design alternatives.";
        }

        #endregion
    }
}
