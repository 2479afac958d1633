/*
 * Demo step that runs the inverter balance command for the MPPT balancing workflow. It can be
 * skipped through the secondary button, performs no validation, and reports success as soon as the
 * command call returns, whatever the user then does in the balancer.
 */
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using static ObteVio.BranchCmd;

namespace ObteVio.Demo.Steps
{
    /// <summary>
    /// Step for optimizing string balance across inverter MPPTs
    /// </summary>
    public class InverterBalancingStep : BaseStep
    {
        /// <summary>
        /// Supplied by the constructor, so the caller decides where the step sits in a sequence.
        /// </summary>
        private readonly int _stepNumber;
        
        public InverterBalancingStep(int stepNumber)
        {
            _stepNumber = stepNumber;
        }
        
        public override int StepNumber => _stepNumber;
        public override string StepName => "InverterBalancing";
        public override string Title => "Balance Inverter MPPTs";
        public override string CommandToExecute => "INVBALANCE";
        
        public override string PrimaryButtonLabel => "Open Balancer";
        public override string SecondaryButtonLabel => "Skip This Step";
        public override bool ShowSecondaryButton => true;
        public override bool CanSkip => true;
        
        /// <summary>
        /// Keeps BaseStep.OutputAlreadyExists false, so existing balancing in the drawing never
        /// lets the step be treated as done.
        /// </summary>
        public override bool RequiresValidation => false;
        
        public override string Explanation => 
            "Optimize string assignments across MPPT inputs.\n\n" +
            "The Inverter Balancer shows:\n\n" +
            "• Efficiency rating for each inverter\n" +
            "• Wasted panel capacity per MPPT\n" +
            "• Suggested string swaps to improve balance\n\n" +
            "This step is optional. Balancing improves system efficiency but is not required to continue.";
            
        public override string DetailedHelp =>
            "Balanced MPPTs minimize wasted panel capacity. " +
            "Use Auto-Balance for quick optimization, or review individual swap suggestions for fine-tuned control.";

        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            // The command runs inside BaseStep's document lock; nothing runs when no drawing is
            // open, but true is returned either way.
            ExecuteCommand(cmd => cmd.InverterBalance());
            return Task.FromResult(true);
        }
    }
}
