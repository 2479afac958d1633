using System.Threading.Tasks;
using ObteVio.Demo.Steps;
using ObteVio;

namespace ObteVio.Demo.Tracks
{
    /// <summary>
    /// Step 14: Place Central Inverter (L2)
    /// Uses ADDINVERTER with CentralInverter variant. Unlike L1 string inverters,
    /// L2 collectors aggregate outputs from multiple string inverters.
    /// Validates that at least one L2 inverter was placed.
    /// </summary>
    public class RooftopPlaceL2Step : BaseStep
    {
        public override int StepNumber => 14;
        public override string StepName => "PlaceL2";
        public override string Title => "Place Central Inverter (L2)";
        public override string CommandToExecute => "ADDINVERTER";
        public override string PrimaryButtonLabel => "Add Central Inverter";
        public override bool RequiresValidation => true;

        public override string Explanation =>
            "Place a central inverter that collects from your string inverters.\n\n" +
            "1. When prompted, choose **CentralInverter**\n" +
            "2. Click to place the central inverter in the drawing\n\n" +
            "The central inverter is the Level 2 collector - string inverters feed into it.";

        /// <summary>
        /// Uses the same InverterAdd as the L1 step; the user's CentralInverter choice at the
        /// prompt is what makes it an L2.
        /// </summary>
        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            ExecuteCommand(cmd => cmd.InverterAdd());
            return Task.FromResult(true);
        }

        /// <summary>
        /// Passes when at least one L2 collector exists anywhere in the global list, not only ones
        /// placed during this step; a null list counts as none.
        /// </summary>
        public override bool Validate(DemoState state)
        {
            return App.gL2CollectorList != null && App.gL2CollectorList.Count > 0;
        }

        public override string GetErrorMessage(DemoState state)
        {
            return "No L2 inverters placed. Make sure to select 'CentralInverter' when prompted.";
        }
    }

    /// <summary>
    /// Step 15: Assign String Inverters to Central Inverters
    /// Informational step — assignment happens automatically when feeder cables are
    /// created in the next step. Mentions the manual ASSIGNL2 command for users who
    /// need explicit control.
    /// </summary>
    public class RooftopAssignL2Step : BaseStep
    {
        public override int StepNumber => 15;
        public override string StepName => "AssignL2";
        public override string Title => "Assign String Inverters to Central Inverter";
        public override string PrimaryButtonLabel => "Next";
        public override bool CanSkip => true;

        public override string Explanation =>
            "String inverters are automatically assigned to the nearest central inverter\n" +
            "when feeder cables are routed in the next step.\n\n" +
            "You can also use ASSIGNL2 to manually control assignments:\n\n" +
            "• **Auto**: assigns each string inverter to the nearest central inverter\n" +
            "• **Manual**: select a central inverter, then pick string inverters";

        /// <summary>
        /// No command runs; assignment happens when feeder cables are routed.
        /// </summary>
        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Step 16: Route Feeder Cables
    /// Informational step - feeder cables are routed automatically when homeruns
    /// are created. Feeder cables carry aggregated AC output from each string
    /// inverter to the central inverter collection point.
    /// </summary>
    public class RooftopL2HomerunsStep : BaseStep
    {
        public override int StepNumber => 16;
        public override string StepName => "Feeder Cables";
        public override string Title => "Route Feeder Cables";
        public override string PrimaryButtonLabel => "Next";
        public override bool CanSkip => true;

        public override string Explanation =>
            "Feeder cables from string inverters to the central inverter are routed\n" +
            "automatically when you create homeruns (already done in a previous step).\n\n" +
            "These feeder cables carry the aggregated AC output from each string inverter\n" +
            "to the central collection point.";

        /// <summary>
        /// Informational only; feeders were already created with the homeruns, so this step just
        /// advances.
        /// </summary>
        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            return Task.FromResult(true);
        }
    }
}
