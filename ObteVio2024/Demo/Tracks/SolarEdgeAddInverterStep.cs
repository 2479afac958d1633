/*
 * SolarEdge-track step, fixed at number 5, that runs inverter placement and then validates the
 * drawing for inverters. It cannot be skipped and shows no secondary button. Because
 * RequiresValidation is true, BaseStep.OutputAlreadyExists reduces to Validate, so a drawing that
 * already holds valid inverters counts as done.
 */
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using ObteVio.Demo.Steps;
using static ObteVio.BranchCmd;

namespace ObteVio.Demo.Tracks
{
    /// <summary>
    /// Step for adding a standalone inverter - shows ADDINVERTER functionality
    /// even though import already offers inverter placement
    /// </summary>
    public class SolarEdgeAddInverterStep : BaseStep
    {
        public override int StepNumber => 5;
        public override string StepName => "AddInverter";
        public override string Title => "Place Inverters";
        public override string CommandToExecute => "ADDINVERTER";
        
        public override string PrimaryButtonLabel => "Add Inverter";
        
        public override bool RequiresValidation => true;
        
        public override string Explanation => 
            "Place inverters to connect your strings.\n\n" +
            "If you skipped inverter placement during import, you can add them now.\n\n" +
            "Click to place each inverter. Strings nearby will automatically be assigned to it.";
            
        public override string DetailedHelp =>
            "Strings update their color and tags when assigned. Use MOVEINV to reposition.";

        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            ExecuteCommand(cmd => cmd.InverterAdd());
            return Task.FromResult(true);
        }
        
        public override bool Validate(DemoState state)
        {
            // Each call re-runs the drawing check, so the result reflects the drawing at the
            // moment of the call.
            return DrawingValidationHelper.ValidateInverters().IsValid;
        }
        
        public override string GetErrorMessage(DemoState state)
        {
            // Runs the check afresh, so the message describes the drawing as it is now.
            return DrawingValidationHelper.ValidateInverters().Message;
        }
    }
}
