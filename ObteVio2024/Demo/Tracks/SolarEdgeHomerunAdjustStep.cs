/*
 * SolarEdge step fixed at number 7 that runs the homerun adjustment command so the user can add
 * waypoints to a homerun. It is skippable, has no validation, and its primary action returns true
 * once the command call returns.
 */
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using ObteVio.Demo.Steps;
using static ObteVio.BranchCmd;

namespace ObteVio.Demo.Tracks
{
    /// <summary>
    /// Step for adjusting homerun waypoints - shows HOMERUNADJUST functionality
    /// </summary>
    public class SolarEdgeHomerunAdjustStep : BaseStep
    {
        /// <summary>
        /// Hard-coded, unlike the steps in Demo.Steps that take their number from the constructor;
        /// inserting a step before it means changing this value by hand.
        /// </summary>
        public override int StepNumber => 7;
        public override string StepName => "HomerunAdjust";
        public override string Title => "Adjust Home Runs";
        public override string CommandToExecute => "HOMERUNADJUST";
        
        public override string PrimaryButtonLabel => "Adjust Homeruns";
        public override string SecondaryButtonLabel => "Skip This Step";
        public override bool ShowSecondaryButton => true;
        public override bool CanSkip => true;
        
        public override string Explanation => 
            "Fine-tune homerun routing by adding waypoints.\n\n" +
            "Select a homerun cable, then click to add intermediate points that the cable will route through.\n\n" +
            "This is useful when you need homeruns to follow specific paths around obstacles or along particular routes.";
            
        public override string DetailedHelp =>
            "Waypoints help create more accurate cable length calculations when the direct path isn't realistic.";

        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            // Nothing is run when no drawing is active, but the step still reports true.
            ExecuteCommand(cmd => cmd.HomerunAdjust());
            return Task.FromResult(true);
        }
    }
}
