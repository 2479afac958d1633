/*
 * Demo step that launches the string assignment command; its explanation describes the Auto and
 * Manual modes the user is asked to pick from. It is optional, carries no validation, and its
 * primary action returns true regardless of what the command did.
 */
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using static ObteVio.BranchCmd;

namespace ObteVio.Demo.Steps
{
    /// <summary>
    /// Step for using AssignStrings command to assign unassigned strings
    /// Shows both Auto and Manual modes
    /// </summary>
    public class AssignStringsStep : BaseStep
    {
        /// <summary>
        /// Set once by the constructor; unlike the SolarEdge steps, the position is not hard-coded.
        /// </summary>
        private readonly int _stepNumber;
        
        public AssignStringsStep(int stepNumber)
        {
            _stepNumber = stepNumber;
        }
        
        public override int StepNumber => _stepNumber;
        public override string StepName => "AssignStrings";
        public override string Title => "Assign Strings to Inverters";
        public override string CommandToExecute => "ASSIGNSTRINGS";
        
        public override string PrimaryButtonLabel => "Assign Strings";
        public override string SecondaryButtonLabel => "Skip This Step";
        public override bool ShowSecondaryButton => true;
        public override bool CanSkip => true;
        
        /// <summary>
        /// Leaves BaseStep.OutputAlreadyExists false, so the step is never detected as already
        /// completed.
        /// </summary>
        public override bool RequiresValidation => false;
        
        public override string Explanation => 
            "Assign unassigned strings ('-') to your placed inverters.\n\n" +
            "You'll be prompted to choose a mode:\n\n" +
            "• **Auto**: Optimizes assignments across all inverters based on proximity\n" +
            "• **Manual**: Select an inverter, then pick strings to assign to it\n\n" +
            "Try Auto mode for the fastest result.";
            
        public override string DetailedHelp =>
            "Auto mode uses the cloud API to optimize assignments. " +
            "Manual mode lets you pick strings one inverter at a time.";

        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            // Runs under a document lock via BaseStep; with no active drawing the call is skipped
            // silently and the step still reports true.
            ExecuteCommand(cmd => cmd.AssignStrings());
            return Task.FromResult(true);
        }
    }
}
