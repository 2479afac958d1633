/*
 * Demo step that runs the inverter move command so the user can reposition a placed inverter. It
 * is skippable, leaves RequiresValidation at BaseStep's false, and its primary action always
 * returns true once the command call has returned.
 */
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using static ObteVio.BranchCmd;

namespace ObteVio.Demo.Steps
{
    /// <summary>
    /// Step for re-positioning inverters using MOVEINV
    /// </summary>
    public class MoveInverterStep : BaseStep
    {
        /// <summary>
        /// Step position set by the caller at construction; the step itself never changes it.
        /// </summary>
        private readonly int _stepNumber;
        
        public MoveInverterStep(int stepNumber)
        {
            _stepNumber = stepNumber;
        }
        
        public override int StepNumber => _stepNumber;
        public override string StepName => "MoveInverter";
        public override string Title => "Reposition Inverters (Optional)";
        public override string CommandToExecute => "MOVEINV";
        
        public override string PrimaryButtonLabel => "Move Inverter";
        public override string SecondaryButtonLabel => "Skip This Step";
        public override bool ShowSecondaryButton => true;
        public override bool CanSkip => true;
        
        public override string Explanation => 
            "Reposition any inverter to a better location.\n\n" +
            "1. Select the inverter block you want to move\n" +
            "2. Click to place it at the new position\n\n" +
            "Homeruns are automatically re-routed to the new location after the move.\n\n" +
            "This works for both L1 (string inverters / combiner boxes) and L2 (central inverters).";
            
        public override string DetailedHelp =>
            "MOVEINV requires homeruns to exist so it can recalculate cable routes. " +
            "Use this when the auto-placed position isn't ideal for your physical layout.";

        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            // BaseStep.ExecuteCommand locks the active document for the duration of the call and
            // skips it entirely when no document is open; the result of the move is not inspected.
            ExecuteCommand(cmd => cmd.InverterMove());
            return Task.FromResult(true);
        }
    }
}
