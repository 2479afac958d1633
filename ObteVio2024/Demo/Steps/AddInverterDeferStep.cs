/*
 * Demo step that launches inverter placement and explains the defer-assignment workflow. Wording
 * for the title, button and explanation is picked from the track passed in: GroundMount gets
 * combiner box wording, and every other track gets inverter wording. The step is skippable, does
 * no validation, and its primary action reports success once the command call returns.
 */
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using ObteVio.Demo.Tracks;
using static ObteVio.BranchCmd;

namespace ObteVio.Demo.Steps
{
    /// <summary>
    /// Step for adding an inverter with AddLater string assignment mode
    /// Teaches the "defer assignment" workflow
    /// </summary>
    public class AddInverterDeferStep : BaseStep
    {
        /// <summary>
        /// Position comes from the constructor, not a constant, so the caller decides where this
        /// step sits in a sequence.
        /// </summary>
        private readonly int _stepNumber;
        private readonly DemoTrack _track;
        
        public AddInverterDeferStep(int stepNumber, DemoTrack track)
        {
            _stepNumber = stepNumber;
            _track = track;
        }
        
        public override int StepNumber => _stepNumber;
        public override string StepName => "AddInverterDefer";
        public override string Title => _track == DemoTrack.GroundMount 
            ? "Place Combiner Box (Defer Assignment)" 
            : "Place Inverter (Defer Assignment)";
        public override string CommandToExecute => "ADDINVERTER";
        
        public override string PrimaryButtonLabel => _track == DemoTrack.GroundMount 
            ? "Add Combiner" 
            : "Add Inverter";
        public override string SecondaryButtonLabel => "Skip This Step";
        public override bool ShowSecondaryButton => true;
        public override bool CanSkip => true;
        
        /// <summary>
        /// With this false, BaseStep.OutputAlreadyExists is always false, so the step never counts
        /// as already done.
        /// </summary>
        public override bool RequiresValidation => false;
        
        public override string Explanation
        {
            get
            {
                string equipment = _track == DemoTrack.GroundMount ? "combiner box" : "inverter";
                return $"Now try the deferred assignment workflow.\n\n" +
                       $"1. Click to place another {equipment}\n" +
                       $"2. When prompted for string assignment mode, choose **AddLater**\n\n" +
                       $"The {equipment} is placed but its strings remain unassigned (shown as '-').\n\n" +
                       $"In the next step you'll use AssignStrings to assign them.";
            }
        }
            
        public override string DetailedHelp =>
            "Deferring assignment is useful when you want to place all inverters first, " +
            "then optimize string assignments across all of them at once.";

        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            // BaseStep.ExecuteCommand returns without running anything when no drawing is active,
            // yet true is still returned below.
            ExecuteCommand(cmd => cmd.InverterAdd());
            return Task.FromResult(true);
        }
    }
}
