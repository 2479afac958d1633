/*
 * SolarEdge step fixed at number 6 that runs the homerun creation command. It cannot be skipped,
 * shows no secondary button, and keeps RequiresValidation false, so the true from its primary
 * action is the only completion signal it gives.
 */
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using ObteVio.Demo.Steps;
using static ObteVio.BranchCmd;

namespace ObteVio.Demo.Tracks
{
    /// <summary>
    /// Step for creating schematic homeruns - core calculation workflow
    /// </summary>
    public class SolarEdgeHomerunsStep : BaseStep
    {
        public override int StepNumber => 6;
        public override string StepName => "Homeruns";
        public override string Title => "Create Home Runs";
        public override string CommandToExecute => "HOMERUNS";
        
        public override string PrimaryButtonLabel => "Create Homeruns";
        
        public override string Explanation => 
            "Create homerun cable routes from string endpoints to inverters.\n\n" +
            "IMPORTANT: Homeruns are SCHEMATIC representations for calculating circuit lengths.\n\n" +
            "They show the electrical connection path, not physical cable routing.";
            
        public override string DetailedHelp =>
            "Use MOVEINV to adjust inverter positions before creating homeruns.";

        public override Task<bool> ExecutePrimaryAction(DemoState state)
        {
            // Executed under BaseStep's document lock; with no open drawing the command is skipped
            // and true is still returned.
            ExecuteCommand(cmd => cmd.Homeruns());
            return Task.FromResult(true);
        }
    }
}
